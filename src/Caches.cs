using MelvaVex.Proxy;

namespace MelvaVex
{
    /// <summary>
    /// The client's caches of server data: the pushed templates and the campaign details of the
    /// structure. Reset clears both, so that what is opened next is fetched afresh.
    /// </summary>
    internal static class Caches
    {
        internal static void Reset()
        {
            ATemplatePush.FlushTemplateCache();
            UIStructure.ClearTargetSetCampaignInfo();
        }
    }
}
