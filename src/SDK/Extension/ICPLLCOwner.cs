/*
 * Who shows a button list at the host: a paired device, whose settings give the kind the list's
 * buttons show as (coverType), and whose live values show the list.
 */
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Extension
{
    public interface ICPLLCOwner
    {
        CPLLCSDKSettings Extension { get; }

        void setLive(string key, object value);
    }
}
