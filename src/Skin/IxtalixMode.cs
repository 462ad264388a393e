using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VelriRen.Skin
{
    /// <summary>
    /// Whether the world being played is a IxtaLixOnline world, read through
    /// IxtaLixOnline's own plugin by type name, with nothing referenced at
    /// compile time. Once found, its Changed event keeps this up to date.
    /// </summary>
    internal static class IxtalixMode
    {
        /// <summary>
        /// The BepInEx plugin GUID looked up in Chainloader.PluginInfos; IxtalixTitle uses the same
        /// GUID.
        /// </summary>
        private const string IxtalixGuid = "weldevex.ixtalixonline";
        /// <summary>
        /// Resolved by full name inside the plugin's own assembly, so a rename on that side stops
        /// detection silently.
        /// </summary>
        private const string ModeTypeName = "IxtaLixOnline.IxtalixMode";

        /// <summary>
        /// How many polls to skip between looks while IxtaLixOnline has not
        /// been found.
        /// </summary>
        private const int RetryFrames = 240;

        /// <summary>
        /// Once true, Poll stops looking and the event handler keeps _active current.
        /// </summary>
        private static bool _listening;
        private static bool _active;
        private static bool _faultLogged;
        private static int _framesToRetry;
        /// <summary>
        /// The delegate is kept in a field so the one handed to AddEventHandler stays referenced.
        /// </summary>
        private static Action<bool> _onChanged;

        /// <summary>
        /// Whether IxtaLixOnline has been found and says this is one of its
        /// worlds. Off until then.
        /// </summary>
        public static bool Active
        {
            // _active is only meaningful once listening, so both must hold.
            get { return _listening && _active; }
        }

        /// <summary>
        /// Looks for IxtaLixOnline every RetryFrames calls until it is found,
        /// and after that does nothing. Never throws, and logs a fault once.
        /// </summary>
        public static void Poll()
        {
            // After subscribing there is nothing left to do; Changed drives later updates.
            if (_listening)
            {
                return;
            }

            // Between looks, each call only counts down; with RetryFrames 240, a look happens on
            // one call in 241.
            if (_framesToRetry > 0)
            {
                _framesToRetry--;
                return;
            }

            // Reset before the look so a throwing attempt still waits the full interval before the
            // next.
            _framesToRetry = RetryFrames;

            try
            {
                TryListen();
            }
            catch (Exception exception)
            {
                // Later failures are swallowed without logging, and polling keeps retrying.
                if (_faultLogged)
                {
                    return;
                }

                _faultLogged = true;
                Plugin.Log.LogWarning("IxtaLix mode: could not listen to IxtaLixOnline (non-fatal, VikingOS keeps its default look). Reason: " + exception.Message);
            }
        }

        private static void TryListen()
        {
            BepInEx.PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(IxtalixGuid, out info) || info.Instance == null)
            {
                return;
            }

            // Only searches the assembly that holds the plugin instance.
            var type = info.Instance.GetType().Assembly.GetType(ModeTypeName);
            if (type == null)
            {
                return;
            }

            var active = type.GetProperty("Active", BindingFlags.Public | BindingFlags.Static);
            var changed = type.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static);
            // Both members are needed; with one missing the plugin is treated as not found and
            // polled again.
            if (active == null || changed == null)
            {
                return;
            }

            // The current value is read before subscribing, so the starting state is known without
            // waiting for a change.
            _active = (bool)active.GetValue(null);
            _onChanged = OnChanged;
            changed.AddEventHandler(null, _onChanged);
            // Set last, so a throw during subscription leaves the class still polling.
            _listening = true;

            Plugin.Log.LogInfo("IxtaLix mode: listening to IxtaLixOnline (mode " + (_active ? "on" : "off") + ").");

            // Panels are refreshed once on discovery so an already open panel picks up the mode.
            RefreshPanels();
        }

        private static void OnChanged(bool active)
        {
            _active = active;
            RefreshPanels();
        }

        /// <summary>
        /// Ask every open panel to notice the change.
        /// </summary>
        private static void RefreshPanels()
        {
            UI.PanelTheme.OnToggled();
        }
    }
}
