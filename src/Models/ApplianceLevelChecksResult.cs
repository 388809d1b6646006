/*
 * Holds the outcome of machine-wide checks: a Windows version string plus flags for IIS, its
 * components, five numbered runtimes, Mongo, GHS and GDSS. Callers fill it through the public
 * setters or one of two constructors, and the two differ only in whether isMongoInstalled is
 * given.
 */
using System;

namespace RenneNo.Core.Models
{
    public class ApplianceLevelChecksResult
    {
        public string strWindowsVersion { get; set; }

        public bool isIisInstalled { get; set; }

        public bool isIisComponentsEnabled { get; set; }

        public bool isRuntimesInstalled_1 { get; set; }
        public bool isRuntimesInstalled_2 { get; set; }
        public bool isRuntimesInstalled_3 { get; set; }
        public bool isRuntimesInstalled_4 { get; set; }
        public bool isRuntimesInstalled_5 { get; set; }

        /// <summary>
        /// Nullable, unlike the other flags. The parameterless and ten-argument constructors leave
        /// it null, so a caller can tell "not given" apart from false. Only the eleven-argument
        /// constructor or the setter gives it a value.
        /// </summary>
        public Boolean? isMongoInstalled { get; set; }

        public bool isGHSInstalled { get; set; }

        public bool isGDSSInstalled { get; set; }

        /// <summary>
        /// Leaves every bool false and strWindowsVersion null, for callers that fill the properties
        /// one by one.
        /// </summary>
        public ApplianceLevelChecksResult()
        {

        }

        /// <summary>
        /// Parameters follow property order with isMongoInstalled left out, so it stays null,
        /// unlike in the overload below.
        /// </summary>
        public ApplianceLevelChecksResult(string strWindowsVersion, bool isIisInstalled, bool isIisComponentsEnabled, bool isRuntimesInstalled_1, bool isRuntimesInstalled_2, bool isRuntimesInstalled_3, bool isRuntimesInstalled_4, bool isRuntimesInstalled_5, bool isGHSInstalled, bool isGDSSInstalled)
        {
            this.strWindowsVersion = strWindowsVersion;
            this.isIisInstalled = isIisInstalled;
            this.isIisComponentsEnabled = isIisComponentsEnabled;
            this.isRuntimesInstalled_1 = isRuntimesInstalled_1;
            this.isRuntimesInstalled_2 = isRuntimesInstalled_2;
            this.isRuntimesInstalled_3 = isRuntimesInstalled_3;
            this.isRuntimesInstalled_4 = isRuntimesInstalled_4;
            this.isRuntimesInstalled_5 = isRuntimesInstalled_5;
            this.isGHSInstalled = isGHSInstalled;
            this.isGDSSInstalled = isGDSSInstalled;
        }

        public ApplianceLevelChecksResult(string strWindowsVersion, bool isIisInstalled, bool isIisComponentsEnabled, bool isRuntimesInstalled_1, bool isRuntimesInstalled_2, bool isRuntimesInstalled_3, bool isRuntimesInstalled_4, bool isRuntimesInstalled_5, Boolean isMongoInstalled, bool isGHSInstalled, bool isGDSSInstalled)
        {
            this.strWindowsVersion = strWindowsVersion;
            this.isIisInstalled = isIisInstalled;
            this.isIisComponentsEnabled = isIisComponentsEnabled;
            this.isRuntimesInstalled_1 = isRuntimesInstalled_1;
            this.isRuntimesInstalled_2 = isRuntimesInstalled_2;
            this.isRuntimesInstalled_3 = isRuntimesInstalled_3;
            this.isRuntimesInstalled_4 = isRuntimesInstalled_4;
            this.isRuntimesInstalled_5 = isRuntimesInstalled_5;
            this.isMongoInstalled = isMongoInstalled;
            this.isGHSInstalled = isGHSInstalled;
            this.isGDSSInstalled = isGDSSInstalled;
        }
    }
}
