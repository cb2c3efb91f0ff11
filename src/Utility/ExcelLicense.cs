/*
 * Wraps a native licensing library whose only entry point takes one semicolon-separated text
 * command and writes a text reply into the same buffer. SendExcelMessage pads the command, makes
 * the native call and splits the reply by position into a private Response record. Every public
 * operation builds a command string, sends it through SendExcelMessage and uses either the raw
 * reply or the parsed fields. Ticket holds the identity sent with each command: location, name,
 * version, security code and custom text file. Only Validate stores its reply in the ticket, so
 * Message, RequestNumber and StatusDetails show the last validation, and Valid, DaysRemaining and
 * FeatureEnabled are meaningful only after Validate has run.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FirstCutTimelapse.Utility
{
    /// <summary>
    /// Provides license checking functions. Uses Excel module as shared
    /// dll. See Excel Integration Guide.
    /// </summary>
    public class ExcelLicense
    {
        // vendor name folder
        public static string Vendor = "";

        // product name folder
        public static string Product = "";

        /// <summary>
        /// Parsed form of one reply from the native library; SendExcelMessage fills its fields by
        /// position in the semicolon-separated reply.
        /// </summary>
        private class Response
        {
            /// <summary>
            /// Holds the whole reply text, cut to the length that the native call returns.
            /// </summary>
            public string responseMessage;
            public string securityCode;
            public string activationTime;
            public string ticketCode;
            public string executionCount;
            public string requestNumber;
            public string userName;
            public string features;
            public string licenseID;
            public string randomCode;
            public string stringList;
            public string returnCode;
            public string returnMessage;
            /// <summary>
            /// Numeric form of the return-code field; when that field is absent or empty it becomes
            /// 0, and it stays -1 when the call fails or the field is not numeric.
            /// </summary>
            public long retCode;
            /// <summary>
            /// Set once the reply has been split into fields, even if the return code could not be
            /// parsed; Validate skips all checks when it is false.
            /// </summary>
            public bool hasValidFields;

            /// <summary>
            /// The defaults describe a failed call, with retCode -1 and "Unknown" messages, so a
            /// Response that is never filled reads as a failure.
            /// </summary>
            public Response()
            {
                hasValidFields = false;
                responseMessage = "Unknown";
                securityCode = "";
                activationTime = "";
                ticketCode = "";
                executionCount = "";
                requestNumber = "";
                userName = "";
                features = "";
                licenseID = "";
                randomCode = "";
                stringList = "";
                returnCode = "";
                retCode = -1;
                returnMessage = "Unknown";
                // This later assignment leaves features as "0", so a reply with fewer than seven
                // fields reads as having no feature enabled.
                features = "0";

            }

            /// <summary>
            /// Test execution count against response code to see if all is well.
            /// Use this code in downloadable demos to mitigate against jiggering
            /// the execution count.
            /// </summary>
            /// <returns></returns>
            public bool ValidSecurityCode()
            {
                bool isValid = false;
                try
                {
                    // Any empty or non-numeric field makes a parse throw, and the catch below then
                    // leaves the result false.
                    long ticket = long.Parse(ticketCode);
                    long exec = long.Parse(executionCount);
                    // The reply is accepted only if its security code equals twice the sum of
                    // ticket code and execution count, plus nine; for example, ticket 100 and
                    // count 5 give (100 + 5) * 2 + 9 = 219.
                    long code = (ticket + exec) * 2 + 9;

                    long response = long.Parse(securityCode);

                    if (code == response)
                    {
                        isValid = true;
                    }
                    else
                    {
                        isValid = false;
                    }
                }
                catch (Exception)
                {
                    // invalid code if anything goes wrong
                }
                return isValid;
            }

            /// <summary>
            /// Puts every field on its own line; StatusDetails returns this text for the dialog's
            /// Details button.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"responseMessage: {responseMessage}");
                sb.AppendLine($"securityCode: {securityCode}");
                sb.AppendLine($"activationTime: {activationTime}");
                sb.AppendLine($"ticketCode: {ticketCode}");
                sb.AppendLine($"executionCount: {executionCount}");
                sb.AppendLine($"requestNumber: {requestNumber}");
                sb.AppendLine($"userName: {userName}");
                sb.AppendLine($"features: {features}");
                sb.AppendLine($"licenseID: {licenseID}");
                sb.AppendLine($"randomCode: {randomCode}");
                sb.AppendLine($"stringList: {stringList}");
                sb.AppendLine($"returnCode: {returnCode}");
                sb.AppendLine($"retCode: {retCode}");
                sb.AppendLine($"returnMessage: {returnMessage}");

                return sb.ToString();
            }

         }

        /// <summary>
        /// Sends a properly formatted string to the Excel dll as a request
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private static Response SendExcelMessage(String msg)
        {
            // Every failure is caught and written into this object, so the method never throws and
            // always returns a Response.
            Response response = new Response();

            try
            {
                int i, len;
                string s;
                // The request is padded to this many characters so that the StringBuilder handed
                // to the native call has room for the reply; a longer request is left as it is.
                const int size = 4096;

                StringBuilder sb = new StringBuilder();

                // pad right hand with spaces to at least size 4096
                s = msg;
                len = s.Length;
                for (i = len; i < size; i++)
                {
                    s += " ";
                }

                // proper values passed into DLL: length <= buffer size
                // and proper length in length field
                len = QuickLicenseRTXW(sb.Append(s), len);

                s = sb.ToString();
                // The native call's return value is taken as the reply length; a value that is
                // negative or larger than the buffer makes Substring throw, and the outer catch
                // then reports "Ticket error".
                response.responseMessage = s.Substring(0, len);
                // returnMessage starts as a copy of the whole reply, so a reply with fewer than
                // twelve fields, such as a plain folder path, still has a message.
                response.returnMessage = string.Copy(response.responseMessage);

                // parse fields
                try
                {
                    char[] s2 = { ';' };
                    // use 'response.returnMessage' after parsing field 11
                    // if there is content in the field
                    string[] fields = response.responseMessage.Split(s2);

                    // Positions are fixed: 0 security code, 1 activation time, 2 ticket code, 3
                    // execution count, 4 request number, 5 user name, 6 features, 7 licence ID, 8
                    // random code, 10 return code and 11 return message. Missing trailing fields
                    // keep their defaults.
                    if (fields.Length > 0)
                    {
                        response.securityCode = fields[0];
                    }
                    if (fields.Length >= 2)
                    {
                        response.activationTime = fields[1];
                    }
                    if (fields.Length >= 3)
                    {
                        response.ticketCode = fields[2];
                    }
                    if (fields.Length >= 4)
                    {
                        response.executionCount = fields[3];
                    }
                    if (fields.Length >= 5)
                    {
                        response.requestNumber = fields[4];
                    }
                    if (fields.Length >= 6)
                    {
                        response.userName = fields[5];
                    }
                    if (fields.Length >= 7)
                    {
                        response.features = fields[6];
                    }
                    if (fields.Length >= 8)
                    {
                        response.licenseID = fields[7];
                    }
                    if (fields.Length >= 9)
                    {
                        response.randomCode = fields[8];
                    }
                    if (fields.Length >= 11)
                    {
                        response.returnCode = fields[10];
                    }
                    if (fields.Length >= 12)
                    {
                        response.returnMessage = fields[11];
                    }

                    try
                    {
                        // A reply without a return-code field, such as "TRUE", leaves returnCode
                        // empty, so retCode becomes 0 and callers treat the reply as a success.
                        if (response.returnCode.Length > 0)
                        {
                            response.retCode = long.Parse(response.returnCode);
                        }
                        else if (response.returnCode.Length == 0)
                        {
                            response.retCode = 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A non-numeric return code leaves retCode at its default of -1 and
                        // replaces the message, but the fields are still marked valid below.
                        response.returnMessage = String.Format("Ticket parse error, {0}", ex.Message);
                    }

                    response.hasValidFields = true;
                }
                catch (Exception ex)
                {
                    response.returnMessage = String.Format("Ticket response error, {0}", ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Reached when the native call or the cut to length throws; retCode is set back to
                // -1 so callers see a failure.
                response.returnMessage = String.Format("Ticket error, {0}", ex.Message);
                response.retCode = -1;
            }

            return response;
        }

        // DLL references to Excel TELLAVELLicenseRuntime64.dll
        [DllImport("TELLAVELLicenseRuntime64.dll",
            EntryPoint = "QuickLicenseRTXW",
            CharSet = CharSet.Auto, SetLastError = true)]
        static extern int QuickLicenseRTXW(StringBuilder sb, int size);

        //
        // public functions
        //

        /// <summary>
        /// Returns the Excel module shared ticket folder.
        /// </summary>
        /// <returns></returns>
        public static String SharedTicketFolder()
        {
            // Returns the raw reply without looking at the return code; if the call fails this is
            // the default "Unknown".
            String tmpstr = ExcelLicense.SendExcelMessage("SharedTicketFolder").responseMessage;
            return tmpstr;
        }


        /// <summary>
        /// Class to provide access to the Excel module ticket functions
        /// </summary>
        public class Ticket
        {
            /// <summary>
            /// location is the first field of most commands; the full constructor sets it to
            /// "Shared" and Initialize swaps it for a moment.
            /// </summary>
            private String title, location, name, version, securityCode, randomKey, customTextFile;
            /// <summary>
            /// Only Validate assigns this field. The other commands keep their reply in a local
            /// variable of the same name and leave it unchanged.
            /// </summary>
            private Response response;
            private bool isTrial;
            private int daysRemaining;
            private string featureName;
            private bool featureEnabled;
            private bool valid;
            // Use when the application doesn't have a folder accessible
            // to the Excel tools.
            private bool quickValidate;
            // Key used to generate response
            private string quickValidateSeed;

            public string CustomTextFile
            {
                get { return customTextFile; }
                set { customTextFile = value; }
            }

            public int DaysRemaining
            {
                get { return daysRemaining; }
                set { daysRemaining = value; }
            }

            public bool FeatureEnabled
            {
                get { return featureEnabled; }
                set { featureEnabled = value; }
            }
            public string FeatureName
            {
                get { return featureName; }
                set
                {
                    // A null feature name is stored as empty, which makes HasFeature false.
                    if (value == null)
                    {
                        featureName = "";
                    }
                    else
                    {
                        featureName = value.Trim();
                    }
                }
            }

            public bool HasFeature()
            {
                // A ticket has a feature only when the trimmed feature name is not empty; Validate
                // and the dialog read FeatureEnabled only in that case.
                return (featureName.Length > 0);
            }

            public bool IsTrial
            {
                get { return isTrial; }
                set { isTrial = value; }
            }

            public string Message
            {
                // Before the first Validate this is the default "Unknown" of an empty Response.
                get { return response.returnMessage; }
            }

            public string Name
            {
                get { return name; }
                // Trims its input, so a null name throws here, unlike FeatureName.
                set { name = value.Trim(); }
            }

            public bool QuickValidate
            {
                get { return quickValidate; }
                set { quickValidate = value; }
            }
            public string QuickValidateSeed
            {
                get { return quickValidateSeed; }
                set { quickValidateSeed = value; }
            }

            public string SecurityCode
            {
                get { return securityCode; }
                set { securityCode = value; }
            }
            public string Title
            {
                get { return title; }
                set { title = value.Trim(); }
            }

            public string Version
            {
                get { return version; }
                set { version = value; }
            }

            /// <summary>
            /// Has no setter; only Validate changes it.
            /// </summary>
            public bool Valid
            {
                get { return valid; }
            }
            public string RequestNumber
            {
                // Request-number field from the last Validate reply, which is not the same as the
                // fresh call that GetRequestNumber makes.
                get { return response.requestNumber; }
            }

            /// <summary>
            /// This constructor leaves location empty, so commands built from such a ticket start
            /// with an empty first field.
            /// </summary>
            public Ticket()
            {
                title = "";
                location = "";
                name = "";
                version = "";
                securityCode = "";
                randomKey = "";
                customTextFile = "";
                featureName = "";
                response = new Response();
                valid = false;
                quickValidateSeed = "";
                quickValidate = false;
            }

            /// <summary>
            /// Constructor for ticket used to communicate with the Excel license
            /// module.
            /// </summary>
            /// <param name="title"></param>
            /// <param name="name"></param>
            /// <param name="version"></param>
            /// <param name="securityCode"></param>
            /// <param name="customTextFile"></param>
            /// <param name="featureName"></param>
            /// <param name="isTrial"></param>
            /// <param name="quick"></param>
            public Ticket(String title, String name, String version,
                String securityCode,
                String customTextFile, String featureName, bool isTrial, string quick)
            {
                // string.Copy throws on null, so every string argument except quick must be
                // non-null; location is always "Shared" here.
                Title = string.Copy(title);
                location = "Shared";
                Name = string.Copy(name);
                Version = string.Copy(version);
                SecurityCode = string.Copy(securityCode);
                randomKey = "";
                CustomTextFile = string.Copy(customTextFile);
                FeatureName = string.Copy(featureName);
                response = new Response();
                valid = false;
                this.isTrial = isTrial;
                // The seed is stored, but quickValidate stays false, so quick validation has to be
                // switched on through the QuickValidate property.
                quickValidateSeed = quick;
            }

            public override string ToString()
            {
                // Builds the validation command, for example "Shared;App;1.0;123;;custom.txt";
                // randomKey is only ever empty, which leaves the fifth field empty.
                return string.Format("{0};{1};{2};{3};{4};{5}",
                    location, Name, Version,
                    SecurityCode, randomKey, CustomTextFile);
            }

            /// <summary>
            /// Return the quick validate string - no un-needed information
            /// </summary>
            /// <returns></returns>
            public string ToStringQuickValidateString()
            {
                // For example "QuickValidate;App;seed"; location, version and security code are
                // not sent in this mode.
                return string.Format("QuickValidate;{0};{1}",
                    Name, QuickValidateSeed);
            }

            /// <summary>
            /// Returns the licensing details according to the DLL
            /// </summary>
            /// <returns></returns>
            public string StatusDetails()
            {
                return response.ToString();
            }

            /// <summary>
            /// Writes a feature response. Max of 6 features in order
            /// represent a six character string. Each character can
            /// be X (enabled) or 0 (disabled)
            /// </summary>
            /// <param name="i"></param>
            /// <param name="password"></param>
            /// <param name="enable"></param>
            /// <returns></returns>
            public bool WriteFeature(int i, string password, bool enable)
            {
                // WriteFeature doesn't change the ticket's stored state. Call Validate afterwards
                // to see whether the feature changed.
                bool retValue = false;

                try
                {
                    // Sends "X" to enable and "0" to disable. The dialog writes index 1, and
                    // Validate later reads the first character of the features field.
                    string s = "0";
                    if (enable)
                    {
                        s = "X";
                    }

                    Response r = SendExcelMessage(string.Format("FeatureWrite;{0};{1};{2};{3};{4};{5}",
                        location, Name, SecurityCode, i, password, s));
                }
                catch
                {
                }
                return retValue;
            }

            public string GetRequestNumber()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("RequestNumber;{0};{1}",
                            location, Name));

                    // A negative return code gives back the error message text instead of an empty
                    // string, unlike the other getters. Exceptions give an empty string.
                    if (response.retCode < 0)
                    {
                        ret = response.returnMessage;
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            public string GetActivationCode()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("GetActivationCode;{0};{1};{2}",
                            location, Name, SecurityCode));

                    // Failure of any kind gives an empty string, so callers can't tell an error
                    // from an empty reply.
                    if (response.retCode < 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            public string SetActivationCode(string ac)
            {
                string ret = "";

                try
                {

                    // The activation code comes before a "$" and is followed by the usual identity
                    // fields, and this is the only command that sends the version.
                    Response response = SendExcelMessage(
                        String.Format("AC={0}${1};{2};{3};{4};;",
                            ac, location, Name, version, SecurityCode));

                    // The result is reversed compared with the getters: an empty string means
                    // success, and a non-empty string is the error message.
                    if (response.retCode >= 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.returnMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            public string GetSerialNumber()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("SerialNumberRead;{0};{1};{2}",
                            location, Name, SecurityCode));

                    if (response.retCode < 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            /// <summary>
            /// RemoteRelease, RemoteRestore, RemoteReset and RemoteFeatures share one pattern. Each
            /// sends its command word with location, name and security code, then returns the raw
            /// reply on success or an empty string on a negative code or an exception.
            /// </summary>
            public string RemoteRelease()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("RemoteRelease;{0};{1};{2}",
                            location, Name, SecurityCode));

                    if (response.retCode < 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            /// <summary>
            /// Restores the activated state of a license if the user had
            /// released the license and wanted to come back in reset the
            /// installation.
            /// </summary>
            /// <returns></returns>
            public string RemoteRestore()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("RemoteRestore;{0};{1};{2}",
                            location, Name, SecurityCode));

                    if (response.retCode < 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            public string RemoteReset()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("RemoteReset;{0};{1};{2}",
                            location, Name, SecurityCode));

                    if (response.retCode < 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            public string RemoteFeatures()
            {
                string ret = "";

                try
                {

                    Response response = SendExcelMessage(
                        String.Format("RemoteFeatures;{0};{1};{2}",
                            location, Name, SecurityCode));

                    if (response.retCode < 0)
                    {
                        ret = "";
                    }
                    else
                    {
                        ret = response.responseMessage;
                    }
                }
                catch
                {
                }

                return ret;
            }

            public bool Initialize()
            {
                // location is saved and put back so that only this one Validate call sends
                // "Initialize" as its first field. With QuickValidate on, the location is not sent
                // at all.
                string location1 = string.Copy(location);

                location = "Initialize";
                bool success = Validate();

                location = string.Copy(location1);

                return success;
            }

            public bool Validate()
            {
                // valid and DaysRemaining are cleared first, so any failing path below leaves them
                // false and 0.
                valid = false;
                DaysRemaining = 0;

                if (QuickValidate)
                {
                    response = SendExcelMessage(ToStringQuickValidateString());
                    // Quick mode takes a case-insensitive "TRUE" as success and fills in retCode
                    // and message itself, because the bare reply carries no return code.
                    if (string.Compare(response.responseMessage, "TRUE", true) == 0)
                    {
                        response.retCode = 0;
                        response.returnMessage = "Licensed product";
                        valid = true;
                    }
                    else
                    {
                        response.retCode = -8;
                        response.returnMessage = "Ticket not activated";
                        valid = false;
                    }
                }
                else
                {
                    // Sends the full command from ToString and then reads the parsed fields.
                    response = SendExcelMessage(ToString());

                    // When the reply could not be split, valid stays false and Message holds the
                    // error text from SendExcelMessage.
                    if (response.hasValidFields)
                    {
                        // Only these three negative codes get fixed messages; any other negative
                        // code keeps the message from the reply's twelfth field.
                        switch (response.retCode)
                        {
                            case -19:
                                response.returnMessage = "Ticket reset, please run again";
                                break;
                            case -8:
                                response.returnMessage = "Ticket not activated";
                                break;
                            case -2:
                                response.returnMessage = String.Format("'{0}.Ticket' not found", Name);
                                break;
                            default:
                                if (response.retCode >= 0)
                                {
                                    // For example, security code 219, ticket code 100, count 5 and
                                    // return code 30 pass the check and give DaysRemaining 30.
                                    if (response.ValidSecurityCode())
                                    {
                                        valid = true;
                                        DaysRemaining = (int)response.retCode;

                                        if (HasFeature())
                                        {
                                            if (response.features.Length > 0)
                                            {
                                                // FeatureEnabled is written only here, so when there
                                                // is no feature, no features field or a failed
                                                // validation, it keeps its earlier value.
                                                FeatureEnabled = (response.features[0] == 'X');
                                            }
                                        }
                                    }
                                    else
                                    {
                                        response.returnMessage = "Ticket invalid";
                                    }
                                }
                                else
                                {
                                    valid = false;
                                }
                                break;
                        }
                    }
                }

                return valid;
            }
        }
    }
}
