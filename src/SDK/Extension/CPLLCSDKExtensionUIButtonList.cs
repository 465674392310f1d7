/*
 * A list of buttons shown at the host on its owner: under the item's key the kind its buttons show
 * as, and under item:button each button's level, n when on and 0 when off. It holds at most number
 * buttons; a button it presses goes to onPress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public Action<string> onPress;

        protected readonly ICPLLCOwner Owner;
        protected readonly List<string> buttons = new List<string>();
        private readonly string coverType;
        private readonly int level;
        private readonly string item;
        private readonly int number;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int n, string item, int number)
        {
            Owner = owner;
            this.coverType = coverType;
            level = n;
            this.item = item;
            this.number = number;
        }

        /// <summary>
        /// Shows the buttons, each off.
        /// </summary>
        public void fill(IEnumerable<string> names)
        {
            buttons.Clear();
            buttons.AddRange(names.Take(number));

            Owner.setLive(item, coverType);
            foreach (string button in buttons) show(button, false);
        }

        protected void show(string button, bool on)
        {
            Owner.setLive(item + ":" + button, on ? level : 0);
        }
    }
}
