using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace VelriRen.Quests
{
    /// <summary>
    /// VikingOS's reference to IxtaLixOnline's public quest facade
    /// (<c>IxtaLixOnline.IxtalixQuests</c>).
    ///
    /// This is the only file that names that type. The facade has no reply
    /// event: a presentation reads the facade and answers its own players'
    /// clicks.
    /// </summary>
    ///
    /// <remarks>
    /// <para>
    /// <b>Optional, and looked up late.</b> VelriRen does not require
    /// IxtaLixOnline. The facade is never named in code; every call goes
    /// through a reflection delegate created from an assembly that is already
    /// loaded, the lookup is retried every <see cref="RetryFrames"/> frames
    /// while IxtaLixOnline is not loaded, and a miss is degraded -- never an
    /// error at startup, never logged as a <c>LogError</c>.
    /// </para>
    /// <para>
    /// <b>A version we do not know is not drawn.</b> The facade carries
    /// <c>ApiVersion</c>. If it is not 1, <see cref="Bound"/> stays false and
    /// IxtaLix's own windows serve again.
    /// </para>
    /// <para>
    /// <b>The facade is itself fallible.</b> Every read here is therefore
    /// guarded, and every failure is logged once rather than repeated.
    /// </para>
    /// </remarks>
    internal static class IxtalixQuestBridge
    {
        // Where this adapter writes its messages. Replaceable so tests can
        // drive a real sink without the host.
        internal static Action<string> Info = message => Plugin.Log.LogInfo(message);
        internal static Action<string> Warn = message => Plugin.Log.LogWarning(message);

        public const string Owner = "VikingOS";
        private const string IxtalixGuid = "weldevex.ixtalixonline";
        private const string FacadeTypeName = "IxtaLixOnline.IxtalixQuests";
        private const string JournalKeyName = "Journal Key";

        /// <summary>The only version this adapter draws from.</summary>
        private const int SupportedApiVersion = 1;

        private const int RetryFrames = 240;   // four seconds at 60fps

        private static bool _bound;
        private static bool _gaveUp;           // gone for good: a facade we refuse, or binding threw
        private static string _problem = "not looked for yet";
        private static int _apiVersion = -1;
        private static int _framesToRetry;

        // The contract, each read once, so the frame path is a delegate call
        // and not a type lookup. Null until bound.
        private static Func<bool> _ready;
        private static Func<string> _journal;
        private static Func<string> _dialog;
        private static Func<string, bool> _accept;
        private static Func<string, bool> _decline;
        private static Func<string, bool> _abandon;
        private static Func<string, bool> _claim;
        private static Func<string, bool> _release;
        private static Func<string, int, bool> _turnIn;
        private static Func<string, bool, bool> _track;
        private static Func<bool> _closeDialog;
        private static Func<string> _uiOwner;

        /// <summary>The plugin whose config the journal key lives in, so the
        /// journal can label it. Null while unbound.</summary>
        private static BaseUnityPlugin _plugin;
        private static bool _keySearched;
        private static ConfigEntryBase _journalKey;

        // One failure logs once; a per-frame exception storm must not spam
        // the client log.
        private static readonly HashSet<string> _faultsLogged = new HashSet<string>();

        // -- Events -------------------------------------------------------

        /// <summary>The facade's <c>Changed</c>, re-raised. Subscribers only
        /// mark themselves dirty and never call back synchronously.</summary>
        public static event Action Changed;

        /// <summary>The facade's <c>DialogChanged</c>, re-raised with its id.</summary>
        public static event Action<string> DialogChanged;

        /// <summary>The facade's <c>JournalRequested</c>, re-raised.</summary>
        public static event Action JournalRequested;

        // -- Binding ------------------------------------------------------

        public static bool Bound { get { return _bound; } }
        public static int ApiVersion { get { return _apiVersion; } }
        public static string Problem { get { return _bound ? "" : _problem; } }

        /// <summary>Called once a frame until bound or given up.</summary>
        public static void Poll()
        {
            if (_bound || _gaveUp) return;
            // The countdown runs before the attempt, so the first Poll binds at once and a miss
            // waits RetryFrames frames: 240 frames, about four seconds at 60fps.
            if (_framesToRetry > 0) { _framesToRetry--; return; }
            _framesToRetry = RetryFrames;

            // Only an exception gives up for good; a plain miss in TryBind leaves _gaveUp false so
            // the next countdown tries again.
            try
            {
                TryBind();
            }
            catch (Exception ex)
            {
                _gaveUp = true;
                _problem = "binding failed: " + ex.Message;
                Warn("quests: could not bind to IxtaLixOnline's quest facade (non-fatal, IxtaLix's own windows keep serving). Reason: " + ex.Message);
            }
        }

        private static void TryBind()
        {
            // 1. Is IxtaLixOnline loaded at all? Then the assembly already is.
            if (!Chainloader.PluginInfos.TryGetValue(IxtalixGuid, out PluginInfo info) || info.Instance == null)
            {
                _problem = "IxtaLixOnline is not loaded";
                return;                       // keep retrying; it may start later
            }

            // The facade is looked up in the plugin's own assembly, so no assembly load or scan is
            // needed.
            Type facade = info.Instance.GetType().Assembly.GetType(FacadeTypeName);
            if (facade == null)
            {
                // IxtaLixOnline is loaded but has no facade type, which no later retry can change,
                // so this is a refusal rather than a retry.
                Refuse("this IxtaLixOnline has no quest facade");
                return;
            }

            BindFacade(facade, info.Instance);
        }

        /// <summary>
        /// Proves a facade and binds to it. Split from the GUID lookup so the
        /// binding can be exercised without IxtaLixOnline present.
        /// </summary>
        internal static bool BindFacade(Type facade, BaseUnityPlugin plugin)
        {
            // The version first.
            FieldInfo versionField = facade.GetField("ApiVersion", BindingFlags.Public | BindingFlags.Static);
            if (versionField == null)
            {
                Refuse("the facade does not say which API version it is");
                return false;
            }
            // A const field has no storage to read with GetValue, so a literal is read from its
            // metadata instead; a static readonly field is read normally.
            object rawVersion = versionField.IsLiteral ? versionField.GetRawConstantValue() : versionField.GetValue(null);
            // A version that is not an int, such as a long or a string, becomes -1 and is refused
            // as an unknown version below.
            _apiVersion = rawVersion is int v ? v : -1;

            if (_apiVersion != SupportedApiVersion)
            {
                // A version we do not know is not drawn.
                Refuse(string.Format("the facade is API version {0}; this VikingOS draws version {1}", _apiVersion, SupportedApiVersion));
                return false;
            }

            // 2. Prove every part this adapter will call. A facade that says
            //    version 1 but lacks a member is refused.
            string missing = null;
            _ready = Getter<bool>(facade, "Ready", ref missing);
            _journal = Method<Func<string>>(facade, "GetJournalJson", ref missing);
            _dialog = Method<Func<string>>(facade, "GetDialogJson", ref missing);
            _accept = Method<Func<string, bool>>(facade, "Accept", ref missing);
            _decline = Method<Func<string, bool>>(facade, "Decline", ref missing);
            _abandon = Method<Func<string, bool>>(facade, "Abandon", ref missing);
            _turnIn = Method<Func<string, int, bool>>(facade, "TurnIn", ref missing);
            _track = Method<Func<string, bool, bool>>(facade, "Track", ref missing);
            _closeDialog = Method<Func<bool>>(facade, "CloseDialog", ref missing);
            _claim = Method<Func<string, bool>>(facade, "ClaimUi", ref missing);
            _release = Method<Func<string, bool>>(facade, "ReleaseUi", ref missing);
            _uiOwner = Getter<string>(facade, "UiOwner", ref missing);

            // The events, as method groups so they can be unsubscribed; an
            // anonymous lambda cannot be.
            Action changed = OnChanged;
            Action<string> dialogChanged = OnDialogChanged;
            Action journalRequested = OnJournalRequested;
            // A facade refused after this point keeps whatever handlers were already added; they
            // only re-raise this class's events.
            Subscribe(facade, "Changed", changed, ref missing);
            Subscribe(facade, "DialogChanged", dialogChanged, ref missing);
            Subscribe(facade, "JournalRequested", journalRequested, ref missing);

            // The delegates stay assigned on refusal, but every call checks _bound first, so they
            // are never invoked.
            if (missing != null)
            {
                Refuse("the facade lacks " + missing);
                return false;
            }

            // _plugin is set only on success, so the journal key lookup never reads the config of
            // a refused plugin.
            _plugin = plugin;
            _bound = true;
            _problem = "";
            Info(string.Format("quests: bound to IxtaLixOnline's quest facade (API version {0}).", _apiVersion));
            return true;
        }

        private static void Refuse(string why)
        {
            // Every refusal is final for this run; Poll never looks again until UnbindForTest.
            _gaveUp = true;
            _problem = why;
            // Refusals are logged as info, not as errors, because a missing or different
            // IxtaLixOnline is a supported setup.
            Info("quests: not drawing IxtaLix's quest windows - " + why + ". IxtaLix's own plain windows stay in use.");
        }

        // -- Reflection plumbing -----------------------------------------

        /// <summary>Test-only: forget the binding so a fresh facade can be
        /// bound in the same run.</summary>
        internal static void UnbindForTest()
        {
            // _faultsLogged and _framesToRetry are left as they are, so a fault already logged in
            // this run stays silent after a rebind.
            _bound = false;
            _gaveUp = false;
            _problem = "not looked for yet";
            _apiVersion = -1;
            _plugin = null;
            _keySearched = false;
            _journalKey = null;
        }

        private static T Method<T>(Type facade, string name, ref string missing) where T : class
        {
            try
            {
                // A public static method with the delegate's parameter types
                // and return type. A mismatch is a missing member, not a crash.
                MethodInfo invoke = typeof(T).GetMethod("Invoke");
                ParameterInfo[] parameters = invoke.GetParameters();
                Type[] types = new Type[parameters.Length];
                for (int i = 0; i < parameters.Length; i++) types[i] = parameters[i].ParameterType;

                MethodInfo method = facade.GetMethod(name, BindingFlags.Public | BindingFlags.Static,
                                                     null, types, null);
                // GetMethod matches parameters only, so the return type is compared here; an exact
                // match is required and a covariant return counts as missing.
                if (method == null || method.ReturnType != invoke.ReturnType)
                {
                    missing = missing == null ? name : missing + ", " + name;
                    return null;
                }
                return (T)(object)Delegate.CreateDelegate(typeof(T), method);
            }
            catch (Exception)
            {
                missing = missing == null ? name : missing + ", " + name;
                return null;
            }
        }

        private static Func<TResult> Getter<TResult>(Type facade, string name, ref string missing)
        {
            try
            {
                PropertyInfo property = facade.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                // The property type must match exactly; a bool property where a string is expected
                // is reported as missing.
                MethodInfo get = property != null && property.PropertyType == typeof(TResult) ? property.GetGetMethod() : null;
                if (get != null) return (Func<TResult>)Delegate.CreateDelegate(typeof(Func<TResult>), get);
            }
            catch (Exception)
            {
                // fall through to "missing"
            }
            missing = missing == null ? name : missing + ", " + name;
            return null;
        }

        private static void Subscribe(Type facade, string name, Delegate handler, ref string missing)
        {
            try
            {
                EventInfo evt = facade.GetEvent(name, BindingFlags.Public | BindingFlags.Static);
                // The event's delegate type must equal the handler's exactly; Action and a custom
                // delegate of the same shape do not match.
                if (evt != null && evt.EventHandlerType == handler.GetType())
                {
                    // Null target because the event is static.
                    evt.AddEventHandler(null, handler);
                    return;
                }
            }
            catch (Exception)
            {
                // fall through to "missing"
            }
            // Events are prefixed in the missing list so a same-named method and event can be told
            // apart.
            missing = missing == null ? "event " + name : missing + ", event " + name;
        }

        // -- Event relays -------------------------------------------------
        //
        // Our subscribers are called one by one, each isolated with a
        // try/catch, so one that throws neither stops the rest nor reaches
        // IxtaLixOnline.

        private static void OnChanged() { Raise(Changed, "Changed"); }
        private static void OnJournalRequested() { Raise(JournalRequested, "JournalRequested"); }

        private static void OnDialogChanged(string npcId)
        {
            // The field is copied to a local first so a subscriber removed during the loop cannot
            // null it out mid-call.
            Action<string> handlers = DialogChanged;
            if (handlers == null) return;
            // Each subscriber gets its own try/catch so one that throws neither skips the rest nor
            // throws back into IxtaLixOnline.
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try { ((Action<string>)d).Invoke(npcId); }
                catch (Exception ex) { Fault("DialogChanged handler", ex); }
            }
        }

        private static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())
            {
                try { ((Action)d).Invoke(); }
                catch (Exception ex) { Fault(name + " handler", ex); }
            }
        }

        // -- The calls ----------------------------------------------------

        public static bool Ready
        {
            get
            {
                if (!_bound) return false;
                // _ready cannot be null once _bound is true, since binding refuses when any getter
                // is missing.
                try { return _ready(); }
                catch (Exception ex) { Fault("Ready", ex); return false; }
            }
        }

        /// <summary>The journal snapshot, raw, or null when there is nothing
        /// to read.</summary>
        public static string JournalJson()
        {
            return Read(_journal, "GetJournalJson");
        }

        public static string DialogJson()
        {
            return Read(_dialog, "GetDialogJson");
        }

        public static string UiOwner()
        {
            return Read(_uiOwner, "UiOwner");
        }

        private static string Read(Func<string> source, string name)
        {
            if (!_bound || source == null) return null;
            try { return source(); }
            catch (Exception ex) { Fault(name, ex); return null; }
        }

        public static bool Accept(string questId) { return Send(_accept, questId, "Accept"); }
        public static bool Decline(string questId) { return Send(_decline, questId, "Decline"); }
        public static bool Abandon(string questId) { return Send(_abandon, questId, "Abandon"); }

        public static bool TurnIn(string questId, int rewardChoice)
        {
            if (!_bound || _turnIn == null) return false;
            try { return _turnIn(questId, rewardChoice); }
            catch (Exception ex) { Fault("TurnIn", ex); return false; }
        }

        public static bool Track(string questId, bool on)
        {
            if (!_bound || _track == null) return false;
            try { return _track(questId, on); }
            catch (Exception ex) { Fault("Track", ex); return false; }
        }

        public static bool CloseDialog()
        {
            if (!_bound || _closeDialog == null) return false;
            try { return _closeDialog(); }
            catch (Exception ex) { Fault("CloseDialog", ex); return false; }
        }

        private static bool Send(Func<string, bool> command, string questId, string name)
        {
            // A null or empty id is rejected here and never reaches the facade.
            if (!_bound || command == null || string.IsNullOrEmpty(questId)) return false;
            try { return command(questId); }
            catch (Exception ex) { Fault(name, ex); return false; }
        }

        /// <summary>
        /// Claims the UI for VikingOS, so the screen shows once. False when
        /// unbound or when the facade declines.
        /// </summary>
        public static bool ClaimUi()
        {
            // The constant owner name is the id passed to the facade, so the claim and release
            // always use the same name.
            return Send(_claim, Owner, "ClaimUi");
        }

        public static void ReleaseUi()
        {
            Send(_release, Owner, "ReleaseUi");
        }

        /// <summary>
        /// Whether the journal key was pressed this frame. IxtaLixOnline owns
        /// the key, so it is read from its config entry, "Journal Key".
        /// </summary>
        public static bool JournalKeyPressed()
        {
            if (!_bound) return false;
            try
            {
                // The search runs once per binding; a key not found stays null until UnbindForTest
                // clears _keySearched.
                if (!_keySearched) FindJournalKey();
                if (_journalKey == null) return false;
                object value = _journalKey.BoxedValue;
                return value is KeyboardShortcut shortcut && shortcut.IsDown();
            }
            catch (Exception ex)
            {
                Fault("journal key", ex);
                // After one failure the key is dropped for the rest of the binding; _keySearched
                // stays true so it is not searched again.
                _journalKey = null;
                return false;
            }
        }

        /// <summary>The key itself, for the journal's own label. Null when it
        /// cannot be read.</summary>
        public static string JournalKeyText()
        {
            if (!_bound) return null;
            try
            {
                if (!_keySearched) FindJournalKey();
                // A setting whose value is not a KeyboardShortcut yields null rather than a label.
                return _journalKey == null ? null : _journalKey.BoxedValue is KeyboardShortcut s ? s.ToString() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void FindJournalKey()
        {
            _keySearched = true;
            ConfigFile config = _plugin != null ? _plugin.Config : null;
            if (config == null) return;
            foreach (ConfigDefinition definition in config.Keys)
            {
                // Only the key name is compared, with ordinal case; the section is ignored and the
                // first shortcut entry with that name wins.
                if (!string.Equals(definition.Key, JournalKeyName, StringComparison.Ordinal)) continue;
                ConfigEntryBase entry = config[definition];
                if (entry != null && entry.SettingType == typeof(KeyboardShortcut))
                {
                    _journalKey = entry;
                    return;
                }
            }
        }

        /// <summary>The binding's state, plainly enough for the journal to
        /// say.</summary>
        public static string Describe()
        {
            if (!_bound) return "not bound: " + _problem;
            string owner = UiOwner();
            return string.Format("bound, API version {0}, journal {1}, UI owner {2}, journal key ",
                _apiVersion, Ready ? "ready" : "not arrived", string.IsNullOrEmpty(owner) ? "none" : owner)
                   + (JournalKeyText() ?? "not found (Esc and Close still work)");
        }

        private static void Fault(string what, Exception ex)
        {
            // Keyed by the call name, not the message, so a call that keeps failing for different
            // reasons still logs only once.
            if (!_faultsLogged.Add(what)) return;
            Warn("quests: IxtaLixOnline's quest facade failed in " + what + " (non-fatal, logged once). Reason: " + ex.Message);
        }
    }
}
