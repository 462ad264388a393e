using System;
using System.Reflection;
using BepInEx.Bootstrap;

namespace VelriRen.Skin
{
    /// <summary>
    /// The player's chosen title, read from IxtaLixOnline's IxtalixTitles
    /// class through its plugin instance. Reflection only, the way
    /// IxtalixMode reads this same plugin: no compile-time reference in
    /// either direction. Null when IxtaLixOnline or the property is absent.
    /// </summary>
    internal static class IxtalixTitle
    {
        private const string IxtalixGuid = "weldevex.ixtalixonline";

        /// <summary>
        /// The type and static property that hold the chosen title.
        /// </summary>
        private const string TitlesTypeName = "IxtaLixOnline.IxtalixTitles";
        private const string TitleProperty = "LocalTitle";

        /// <summary>
        /// Found once; null after the search means no title will be read until restart.
        /// </summary>
        private static PropertyInfo _localTitle;
        /// <summary>
        /// Set at the start of Find so a throwing lookup is never repeated.
        /// </summary>
        private static bool _searched;
        private static bool _faultLogged;

        /// <summary>
        /// The player's chosen IxtaLixOnline title, or null when IxtaLixOnline
        /// is absent or the title cannot be read.
        /// </summary>
        public static string LocalTitle()
        {
            // The search runs on the first call only, whatever its result.
            if (!_searched)
            {
                Find();
            }

            if (_localTitle == null)
            {
                return null;
            }

            try
            {
                // A non-string value comes back as null rather than throwing.
                return _localTitle.GetValue(null) as string;
            }
            catch (Exception exception)
            {
                // Only the first read failure is logged; every failing call still returns null.
                if (!_faultLogged)
                {
                    _faultLogged = true;
                    Plugin.Log.LogWarning(
                        "plaque title: IxtaLixOnline's LocalTitle could not be read (non-fatal, the plaque shows the name alone). Reason: "
                        + exception.Message);
                }

                return null;
            }
        }

        private static void Find()
        {
            _searched = true;

            try
            {
                BepInEx.PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(IxtalixGuid, out info) && info.Instance != null)
                {
                    var type = info.Instance.GetType().Assembly.GetType(TitlesTypeName);

                    // Only a readable public static property counts.
                    var property = type == null
                        ? null
                        : type.GetProperty(TitleProperty, BindingFlags.Public | BindingFlags.Static);

                    // A write-only property is rejected, since GetValue would throw on it.
                    if (property != null && property.CanRead)
                    {
                        _localTitle = property;
                    }
                }
            }
            catch (Exception exception)
            {
                // Any partial result is discarded on failure.
                _localTitle = null;
                Plugin.Log.LogWarning(
                    "plaque title: could not look for IxtaLixOnline's title (non-fatal). Reason: " + exception.Message);
            }

            // Logged once, whatever the result, since Find runs once.
            Plugin.Log.LogInfo(_localTitle != null
                ? "plaque title: reading IxtaLixOnline's title."
                : "plaque title: IxtaLixOnline's title is not there, so the plaque shows the name alone.");
        }
    }
}
