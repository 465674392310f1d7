/*
 * Holds the licensing constants: the folders under one root, the flag file names, and the
 * separator and key markers used in entry file names of the form key~sku~id~version~bundle.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.License {
    // SOLNOTECLicensePaths holds the licensing folders, file names and key codes.
    public static class SOLNOTECLicensePaths {
        #region Fields

        public const string cRoot        = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions  = "/user/Data/ThirdParty/SOLNOTEC/extensions";
        public const string cForce       = "/user/Data/ThirdParty/SOLNOTEC/force";
        public const string cDebug       = "/user/Data/ThirdParty/SOLNOTEC/debug";
        public const string cDevelopment = "SOLNOTEC.Development.flag";

        public const string cSiteSku     = "SOLNOTEC.SOLNOTEC.Site";
        // A bundle's sku is this prefix followed by its bundle code.
        public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        /// <summary>
        /// This is a static readonly field rather than a constant because its code comes from a
        /// call at run time. A bundle's sku is cBundlePrefix followed by one of these codes.
        /// </summary>
        public static readonly string[] cBundles = new[] { SOLNOTECTrans.Class("SOLNOTECLicensePaths.Toolkit") };
        public const string cAll         = "ALL";
        public const string cToolkit     = "Toolkit";

        public const char cSep      = '~';
        /// <summary>
        /// These replace the key in a file name when the key is malformed or empty.
        /// </summary>
        public const string cBadKey = "INVALID-KEY";
        public const string cNoKey  = "NO-KEY";
        public const string cFreeKey = "FREE";

        #endregion
    }
}
