using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A device made from one part of an LG ThinQ appliance: the hub keeps the appliance's state
    /// under deviceId and hands the part's slice of it to derive.
    /// </summary>
    public interface ILGThinQ
    {
        string deviceId { get; }
        LGThinQPart part { get; }
        /// <summary>Takes the part's state in; online false marks the values not fresh.</summary>
        List<string> derive(JToken state, bool online);
    }
}
