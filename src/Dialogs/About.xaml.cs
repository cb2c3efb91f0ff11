/*
 * Shows an About dialog whose labels are filled from the running program's assembly metadata.
 * Setting MainModel is the trigger: it resolves the assembly to describe, then PopulateLabels
 * reads that assembly's attributes into a name/value collection through AssemblyAttribs.
 * ReplaceTokens then swaps each %token% in the XAML label text for a value looked up through
 * EntryAssemblyAttrib. The build date is decoded from the assembly version by AssemblyBuildDate,
 * with the file's last-write time used when the decoded value is implausible. MainModel must be
 * set after construction, because the labels only exist once InitializeComponent has run.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;


namespace FirstCutTimelapse.Dialogs
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About
    {
        /// <summary>
        /// Kept so the getter can return it; the labels are built from assembly metadata, not from
        /// this model.
        /// </summary>
        private Models.MainModel _mainModel;

        private string _strEntryAssemblyName;
        private string _strCallingAssemblyName;
        private string _strExecutingAssemblyName;
        /// <summary>
        /// The assembly whose metadata is displayed, resolved once in the MainModel setter and
        /// reused on later sets.
        /// </summary>
        private Assembly _EntryAssembly;
        /// <summary>
        /// Short attribute names mapped to display strings, rebuilt by PopulateLabels and read by
        /// EntryAssemblyAttrib; it is null until the first population, so no lookup may run before
        /// then.
        /// </summary>
        private NameValueCollection _EntryAssemblyAttribCollection;

        /// <summary>
        /// Gets or sets the main model.
        /// </summary>
        /// <value>The main model.</value>
        public Models.MainModel MainModel
        {
            get { return _mainModel; }
            set
            {
                // Assigning the model is what fills the dialog, so callers set this property once
                // after creating the window.
                _mainModel = value;

                // Only resolved when not already known, so repeated sets keep the first assembly.
                if (_EntryAssembly == null)
                {
                    _EntryAssembly = Assembly.GetEntryAssembly();
                }

                // GetEntryAssembly can return null when no managed entry point started the
                // process, so the assembly containing this dialog is used instead.
                if (_EntryAssembly == null)
                {
                    _EntryAssembly = Assembly.GetExecutingAssembly();
                }

                _strExecutingAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // GetCallingAssembly names the assembly of the code that invoked this setter, not
                // of this class.
                _strCallingAssemblyName = Assembly.GetCallingAssembly().GetName().Name;
                // A null entry assembly makes GetName throw, which is swallowed so the entry name
                // simply stays null.
                try
                {
                    _strEntryAssemblyName = Assembly.GetEntryAssembly().GetName().Name;
                }
                catch (Exception)
                {
                }

                // Called last so the assembly is resolved before its attributes are read.
                PopulateLabels();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="About"/> class.
        /// </summary>
        public About()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Replaces the tokens.
        /// </summary>
        /// <param name="s">The s.</param>
        /// <returns></returns>
        private string ReplaceTokens(string s)
        {
            // The lookup names are lower case while the stored keys are capitalised (Title,
            // Version, BuildDate); a default NameValueCollection compares keys case-insensitively,
            // so they match. Tokens absent from the text pass through unchanged, and %year% comes
            // from the clock, not the assembly.
            s = s.Replace("%title%", EntryAssemblyAttrib("title"));
            s = s.Replace("%copyright%", EntryAssemblyAttrib("copyright"));
            s = s.Replace("%description%", EntryAssemblyAttrib("description"));
            s = s.Replace("%company%", EntryAssemblyAttrib("company"));
            s = s.Replace("%product%", EntryAssemblyAttrib("product"));
            s = s.Replace("%trademark%", EntryAssemblyAttrib("trademark"));
            s = s.Replace("%year%", DateTime.Now.Year.ToString());
            s = s.Replace("%version%", EntryAssemblyAttrib("version"));
            s = s.Replace("%builddate%", EntryAssemblyAttrib("builddate"));
            s = s.Replace("%registereduser%", EntryAssemblyAttrib("registereduser"));
            s = s.Replace("%serialnumber%", EntryAssemblyAttrib("serialnumber"));
            return s;
        }

        /// <summary>
        /// Gets the entry Assembly attrib.
        /// </summary>
        /// <param name="strName">The name.</param>
        /// <returns></returns>
        private string EntryAssemblyAttrib(string strName)
        {
            // A missing key yields visible placeholder text rather than null; for example, an
            // assembly without a title attribute shows the literal built from "title" in place of
            // %title%.
            if (_EntryAssemblyAttribCollection[strName] == null)
            {
                return "<Assembly: Assembly" + strName + "(\"\")>";
            }
            else
            {
                return _EntryAssemblyAttribCollection[strName];
            }
        }


        /// <summary>
        /// Return build date of this compiled file.
        /// </summary>
        ///
        /// <param name="ass">An instance of <see cref="Assembly"/>.</param>
        ///
        /// <returns>A DateTime representing the date the file was built.</returns>
        private DateTime AssemblyBuildDate(Assembly ass)
        {
            // The Build and Revision parts of this version are decoded below as a timestamp.
            Version version = ass.GetName().Version;
            DateTime buildDate = DateTime.Now;
            DateTime fileModified;
            try
            {
                // If the location cannot be read, MaxValue marks the date as unknown;
                // AssemblyAttribs shows that as "(unknown)" when this fallback is chosen.
                fileModified = File.GetLastWriteTime(ass.Location);
            }
            catch (Exception)
            {
                fileModified = DateTime.MaxValue;
            }

            // Build is taken as days after the base day and Revision as half the seconds after
            // midnight; Build 10 with Revision 1800 gives ten days after the base at 01:00.
            buildDate = new DateTime(2000, 1, 1);
            buildDate = buildDate.AddDays(version.Build);
            buildDate = buildDate.AddSeconds(version.Revision * 2);
            // One hour is added when the decoded time falls in daylight saving time for the
            // current zone.
            if (TimeZone.IsDaylightSavingTime(buildDate, TimeZone.CurrentTimeZone.GetDaylightChanges(buildDate.Year)))
            {
                buildDate = buildDate.AddHours(1);
            }

            // The decoded value is distrusted when it lies in the future, when Build is below 730,
            // or when Revision is 0, and the file time is used instead; the Build 10 example above
            // therefore falls back.
            if (buildDate > DateTime.Now || version.Build < 730 || version.Revision == 0)
            {
                buildDate = fileModified;
            }

            return buildDate;
        }

        /// <summary>
        /// Retrieve a collection of <see cref="Assembly"/> attributes.
        /// </summary>
        ///
        /// <param name="a">An instance of <see cref="Assembly"/>.</param>
        ///
        /// <returns>A collection of <see cref="Assembly"/> attributes (<see cref="NameValueCollection"/>)</returns>
        private NameValueCollection AssemblyAttribs(Assembly a)
        {
            string strAttribShortName;
            string strAttribName;
            string strRealValue;
            NameValueCollection ret = new NameValueCollection();
            // Extracts the short name from a full type name:
            // System.Reflection.AssemblyTitleAttribute gives Title and
            // System.CLSCompliantAttribute gives CLSCompliant, ignoring case.
            Regex reAttributeName = new Regex("(.Assembly|.)(?<Name>[^.]*)Attribute$", RegexOptions.IgnoreCase);

            // Only attributes declared on the assembly itself are read; false means inherited
            // attributes are skipped.
            foreach (Attribute attrib in a.GetCustomAttributes(false))
            {
                strAttribName = attrib.GetType().ToString();
                strAttribShortName = reAttributeName.Match(strAttribName).Groups["Name"].ToString();
                strRealValue = "";

                // Known attribute types are matched by full type name and reduced to their main
                // value. Any other attribute stores its own type name as the value.
                switch (strAttribName)
                {
                    case "System.CLSCompliantAttribute":
                        strRealValue = ((CLSCompliantAttribute) attrib).IsCompliant.ToString();
                        break;
                    case "System.Diagnostics.DebuggableAttribute":
                        strRealValue = ((DebuggableAttribute) attrib).IsJITTrackingEnabled.ToString();
                        break;
                    case "System.Reflection.AssemblyCompanyAttribute":
                        strRealValue = ((AssemblyCompanyAttribute) attrib).Company;
                        break;
                    case "System.Reflection.AssemblyConfigurationAttribute":
                        strRealValue = ((AssemblyConfigurationAttribute) attrib).Configuration;
                        break;
                    case "System.Reflection.AssemblyCopyrightAttribute":
                        strRealValue = ((AssemblyCopyrightAttribute) attrib).Copyright;
                        break;
                    case "System.Reflection.AssemblyDefaultAliasAttribute":
                        strRealValue = ((AssemblyDefaultAliasAttribute) attrib).DefaultAlias;
                        break;
                    case "System.Reflection.AssemblyDelaySignAttribute":
                        strRealValue = ((AssemblyDelaySignAttribute) attrib).DelaySign.ToString();
                        break;
                    case "System.Reflection.AssemblyDescriptionAttribute":
                        strRealValue = ((AssemblyDescriptionAttribute) attrib).Description;
                        break;
                    case "System.Reflection.AssemblyInformationalVersionAttribute":
                        strRealValue = ((AssemblyInformationalVersionAttribute) attrib).InformationalVersion;
                        break;
                    case "System.Reflection.AssemblyKeyFileAttribute":
                        strRealValue = ((AssemblyKeyFileAttribute) attrib).KeyFile;
                        break;
                    case "System.Reflection.AssemblyProductAttribute":
                        strRealValue = ((AssemblyProductAttribute) attrib).Product;
                        break;
                    case "System.Reflection.AssemblyTrademarkAttribute":
                        strRealValue = ((AssemblyTrademarkAttribute) attrib).Trademark;
                        break;
                    case "System.Reflection.AssemblyTitleAttribute":
                        strRealValue = ((AssemblyTitleAttribute) attrib).Title;
                        break;
                    case "System.Resources.NeutralResourcesLanguageAttribute":
                        strRealValue = ((NeutralResourcesLanguageAttribute) attrib).CultureName;
                        break;
                    case "System.Resources.SatelliteContractVersionAttribute":
                        strRealValue = ((SatelliteContractVersionAttribute) attrib).Version;
                        break;
                    case "System.Runtime.InteropServices.ComCompatibleVersionAttribute":
                        ComCompatibleVersionAttribute attribIn1 = (ComCompatibleVersionAttribute) attrib;
                        strRealValue = attribIn1.MajorVersion + "." + attribIn1.MinorVersion + "." + attribIn1.RevisionNumber + "." + attribIn1.BuildNumber;
                        break;
                    case "System.Runtime.InteropServices.ComVisibleAttribute":
                        strRealValue = ((ComVisibleAttribute) attrib).Value.ToString();
                        break;
                    case "System.Runtime.InteropServices.GuidAttribute":
                        strRealValue = ((GuidAttribute) attrib).Value;
                        break;
                    case "System.Runtime.InteropServices.TypeLibVersionAttribute":
                        TypeLibVersionAttribute attribIn2 = (TypeLibVersionAttribute) attrib;
                        strRealValue = attribIn2.MajorVersion + "." + attribIn2.MinorVersion;
                        break;
                    case "System.Security.AllowPartiallyTrustedCallersAttribute":
                        strRealValue = "(Present)";
                        break;
                    default:
                        strRealValue = strAttribName;
                        break;
                }

                // Names the regex could not extract are skipped, and for repeated names only the
                // first value is kept.
                if (strAttribShortName != "" && ret[strAttribShortName] == null)
                {
                    ret.Add(strAttribShortName, strRealValue);
                }
            }

            try // Try and get the CodeBase property; it may not be supported for this assembly.
            {
                // Strips the file URI prefix so a local path is shown.
                ret.Add("CodeBase", a.CodeBase.Replace("file:///", ""));
            }
            catch (NotSupportedException)
            {
                ret.Add("CodeBase", "(not supported)");
            }

            DateTime buildDate = AssemblyBuildDate(a);
            // MaxValue is the marker AssemblyAttribs takes from AssemblyBuildDate for an
            // unreadable file time.
            if (buildDate == DateTime.MaxValue)
            {
                ret.Add("BuildDate", "(unknown)");
            }
            else
            {
                // hh with tt gives a 12-hour clock with an AM/PM marker.
                ret.Add("BuildDate", buildDate.ToString("yyyy-MM-dd hh:mm tt"));
            }

            try
            {
                ret.Add("Location", a.Location);
            }
            catch (NotSupportedException)
            {
                ret.Add("Location", "(not supported)");
            }

            try
            {
                // A version whose major and minor parts are both 0 is reported as unknown rather
                // than shown as 0.0.x.x.
                if (a.GetName().Version.Major == 0 && a.GetName().Version.Minor == 0)
                {
                    ret.Add("Version", "(unknown)");
                }
                else
                {
                    ret.Add("Version", a.GetName().Version.ToString());
                }
            }
            catch (NotSupportedException)
            {
                ret.Add("Version", "(unknown)");
            }

            // These fixed keys are added after the attribute loop, so an attribute with the same
            // short name would share the key.
            ret.Add("FullName", a.FullName);

            return ret;
        }

        /// <summary>
        /// Populates the labels.
        /// </summary>
        private void PopulateLabels()
        {
            // Rebuilt on every call, so the collection always reflects the current entry assembly.
            _EntryAssemblyAttribCollection = AssemblyAttribs(_EntryAssembly);

            // The label text from XAML holds the tokens and is overwritten in place, so a second
            // call finds no tokens and leaves the labels as they are.
            AppTitleLabel.Content = ReplaceTokens((string)AppTitleLabel.Content);
            AppDescriptionLabel.Content = ReplaceTokens((string)AppDescriptionLabel.Content);
            AppCopyrightLabel.Content = ReplaceTokens((string)AppCopyrightLabel.Content);
            AppVersionLabel.Content = ReplaceTokens((string)AppVersionLabel.Content);
            AppDateLabel.Content = ReplaceTokens((string)AppDateLabel.Content);
            // Set after the text changes so the fixed-size window grows to fit the longest label.
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Handles the OK Click event of the ButtonOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonOkClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }        
    }

}
