/*
 * A button list with one button on at a time: setMode picks one of its buttons, shows it on and the
 * others off, and presses it. Current is the button picked, empty before a pick.
 */
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int n, string item, int number) : base(owner, coverType, n, item, number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        /// <summary>
        /// A mode that is none of the list's buttons is ignored.
        /// </summary>
        public void setMode(string mode)
        {
            if (!buttons.Contains(mode)) return;

            Current = mode;
            foreach (string button in buttons) show(button, button == mode);

            onPress?.Invoke(mode);
        }
    }
}
