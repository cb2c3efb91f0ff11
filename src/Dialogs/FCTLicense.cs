/*
 * Runs the startup licence check once per process, trying the trial ticket while the product was
 * never activated and otherwise validating the product ticket, records the result in the model's
 * PerfStats, and warns when neither licence is usable.
 */
using FirstCutTimelapse.Models;
using System;
using System.Windows;

namespace FirstCutTimelapse.Dialogs
{
    public class FCTLicense
    {
        private static bool _licenseChecked;

        public FCTLicense()
        {
        }

        public static void InitialLicenseCheck(FirstCutTimelapse.Models.MainModel mm, Window parentWindow )
        { 
        // The flag is static, so later calls from any window return without checking again.
        if(_licenseChecked) 
        { 
            return; 
        } 
        // error becomes true once a usable licence is found; the warning below shows only if it
        // stays false.
        bool error = false;
        mm.PerfStats.ShowTrialDaysRemaining = false;
        mm.PerfStats.ValidTrialLicense = false;
        mm.PerfStats.ValidProductLicense = false;
       
        if(!mm.PerfStats.ProductWasActivated && mm.trialTicket.Validate())
        {
            // Run in Trial mode if product was not activated and current trial ticket is valid
            mm.PerfStats.ValidTrialLicense = true;
            error = true;
            mm.PerfStats.ShowTrialDaysRemaining = true;
            // A trial ticket that validates but has no days left counts as no licence.
            if(mm.trialTicket.DaysRemaining <= 0)
            {
                mm.PerfStats.ValidTrialLicense = false;
                error = false;
            }
        }
        else  if(mm.productTicket.Validate())
        {
            mm.PerfStats.ValidProductLicense = true;
            mm.PerfStats.ProductWasActivated = true;
            error = true;
        }

        // The free-trial notice shows whenever there is no valid product licence.
        mm.Opts.OutputOpts.ShowFreeTrial = !mm.PerfStats.ValidProductLicense;

        if(!error) {                
            MessageBox.Show("Product license: " + mm.productTicket.Message + Environment.NewLine + "Trial license: " +
            	mm.trialTicket.Message + Environment.NewLine + "All program functions have been deactivated", 
            	                          "FirstCutTimelapse", MessageBoxButton.OK, MessageBoxImage.Warning ); }

        _licenseChecked = true;
        }
    }
}
