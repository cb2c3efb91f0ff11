/*
 * Tests that an ExcelLicense.Ticket built for the product refuses every check: Validate fails, no
 * days remain, activation returns a message, and the serial number is empty.
 */
using FirstCutTimelapse.Utility;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    // The licence runtime is not part of the project, so every check refuses.
    public class LicenseTests
    {
        static ExcelLicense.Ticket ProductTicket()
        {
            ExcelLicense.Vendor = "<VENDOR_ID>";
            ExcelLicense.Product = "<PRODUCT_ID>";
            return new ExcelLicense.Ticket("Purchased product", "FCTProductA", "1.0", "<PRODUCT_KEY>", "FCTEnglish.data", "", false, "");
        }

        [Fact]
        public void WithoutTheRuntimeTheTicketIsRefusedAndSaysWhy()
        {
            // ProductTicket sets the static Vendor and Product before building the ticket, so each
            // test starts with them set.
            var ticket = ProductTicket();

            Assert.False(ticket.Validate());
            Assert.False(ticket.Valid);
            Assert.Equal(0, ticket.DaysRemaining);
            Assert.StartsWith("Ticket error", ticket.Message);
            Assert.NotEqual("", ticket.SetActivationCode("1234-5678"));
            Assert.Equal("", ticket.GetSerialNumber());
        }

        [Fact]
        public void QuickValidationRefusesAsNotActivated()
        {
            var ticket = ProductTicket();
            // With QuickValidate set, the refusal message is the not-activated one instead of a
            // ticket error.
            ticket.QuickValidate = true;

            Assert.False(ticket.Validate());
            Assert.Equal("Ticket not activated", ticket.Message);
        }
    }
}
