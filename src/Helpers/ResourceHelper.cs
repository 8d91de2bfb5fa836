using System.Reflection;
using System.Windows;

using Cropping.Enums;

namespace Cropping.Helpers
{
    public static class ResourceHelper
    {
        #region Static Methods
        /// <summary>
        /// Get resource from relative path in assembly, by key of resource.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="resourceFileRelativePath"></param>
        /// <param name="resourceKey"></param>
        /// <returns></returns>
        public static T GetResource<T>(string resourceFileRelativePath, string resourceKey)
        {
            // Builds a pack URI of the form "/AssemblyName;component/Styles/File.xaml" relative to
            // this assembly, so the path must be relative to the project root and use forward
            // slashes.
            ResourceDictionary resource =
                Application.LoadComponent(
                    new System.Uri("/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/" + resourceFileRelativePath,
                        System.UriKind.Relative)) as ResourceDictionary;

            // Every failure path returns default(T), so callers cannot tell a missing file, a
            // missing key and a wrong type apart; reference types come back as null.
            if (resource == null)
                return default(T);

            if (!resource.Contains(resourceKey))
                return default(T);
            
            var item = resource[resourceKey];

            // The type is checked before casting so a mismatched resource yields default(T)
            // instead of an InvalidCastException.
            if (!(item is T))
                return default(T);

            return (T)item;
        }

        /// <summary>
        /// Get full path to styles folder.
        /// </summary>
        /// <returns></returns>
        public static string GetStylesFolder()
        {
            return "Styles/";
        }

        /// <summary>
        /// Get path to folder with images by projectID.
        /// </summary>
        /// <returns></returns>
        public static string GetProjectFolder(AppIDEnum appID)
        {
            // Unknown app IDs map to an empty folder, which makes the combined path fall back to
            // the styles root.
            return appID switch
            {
                AppIDEnum.Aurora => "Aurora/",
                AppIDEnum.Luminar => "Luminar/",
                _ => string.Empty,
            };
        }
        #endregion Static Methods
    }
}
