/*
 * The add-in's localised texts, read from UI/ViewRangerResources.resx and its translations.
 */
using System.Resources;

namespace ViewRanger.UI
{
    internal static class ViewRangerResources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ??= new ResourceManager("ViewRanger.UI.ViewRangerResources", typeof(ViewRangerResources).Assembly);
    }
}
