namespace SOLNOTEC.Support {
    // SkuKey is one licensing entry as parsed from its file name.
    public class SkuKey {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        public bool isEntry;
    }
}
