namespace SOLNOTEC.BaseClass {
    // SOLNOTECApplianceStatus is what an appliance is doing.
    public enum SOLNOTECApplianceStatus {
        unknown,
        off,
        idle,
        paused,
        delayed,
        finished,
        running,
        offline,
        online
    }
}
