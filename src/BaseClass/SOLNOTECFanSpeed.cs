namespace SOLNOTEC.BaseClass {
    // SOLNOTECFanSpeed is a fan's speed and its range.
    public class SOLNOTECFanSpeed {
        public double min;
        public double max;
        public double step;
        public double value;
    }
}
