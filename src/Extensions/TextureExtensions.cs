/*
 * Gets where an inventory texture's image lives: the Uri when its asset handle is a
 * UriImageHandle, otherwise null. GetImagePath then turns that Uri into an unescaped path string.
 */
using Daldarix.Common.Asset.Asset;
using Daldarix.Common.DataModel.DataModels;

namespace Daldarix.Raytrace.Drawing.Viewer.Extensions
{
    public static class TextureExtensions
    {
        public static System.Uri GetImageUri(this IInventoryTextureDataModel dataModel)
        {
            var assetHandle = dataModel.AssetHandle;

            if (assetHandle is UriImageHandle)
                return ((UriImageHandle)assetHandle).Uri;
            else
                return null;
        }

        public static string GetImagePath(this IInventoryTextureDataModel dataModel)
        {
            var uri = dataModel.GetImageUri();

            if (uri != null)
            {
                // An absolute Uri gives its unescaped local path, so a file Uri containing %20
                // yields a path with a space. A relative Uri gives its own unescaped text.
                if (uri.IsAbsoluteUri)
                    return System.Uri.UnescapeDataString(uri.LocalPath);
                else
                    return System.Uri.UnescapeDataString(uri.ToString());
            }
            else
                return null;
        }
    }
}
