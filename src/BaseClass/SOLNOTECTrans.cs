namespace SOLNOTEC.BaseClass {
    // SOLNOTECTrans stands where the code hides its own strings: it hands back the key it is given.
    public static class SOLNOTECTrans {
        public static string Class(string key) {
            return key;
        }
    }
}
