namespace SOLNOTEC.BaseClass {
    // SOLNOTECMoveState is where a moving device stands.
    public enum SOLNOTECMoveState {
        open,
        closed
    }
}
