/*
 * Runs the helicopter options window. Toggle opens or closes it, and XUiC_HeliSettings ties each
 * option row to a field of a working copy of the global config or of the active helicopter class's
 * flight-model profile. Edits only change these JSON-cloned copies. Saving hands the config to
 * ConfigIO.Adopt and the profile to ProfileStore, or to the config's FlightModel when no class is
 * active, and then reloads fresh copies. Each row adds a pull action to _pull, so RefreshAll can
 * redisplay every row after a save, discard or reset. Pristine default instances supply the value
 * each row resets to and checks against.
 */
using System;
using System.Collections.Generic;
using BetterHeliControls.Config;
using BetterHeliControls.Flight;
using Newtonsoft.Json;
using UnityEngine.Scripting;

namespace BetterHeliControls.UI
{
    public static class HeliSettingsWindow
    {
        public const string WindowGroupName = "optionsHeliFlight";

        public static void Toggle(LocalPlayerUI ui)
        {
            // Does nothing when there is no UI or window manager.
            if (ui?.windowManager == null) return;
            if (ui.windowManager.IsWindowOpen(WindowGroupName))
                ui.windowManager.Close(WindowGroupName);
            else
                ui.windowManager.Open(WindowGroupName, _bModal: true);
        }
    }

    /// <summary>
    /// Controller for the Helicopter Flight options window. Each option row's behaviour
    /// (display, apply, discard, defaults, changed/default state) is wired in code.
    /// </summary>
    [Preserve]
    public class XUiC_HeliSettings : XUiC_OptionsDialogBase
    {
        /// <summary>
        /// These default-constructed objects are never edited, so each row reads its built-in
        /// default from them.
        /// </summary>
        private static readonly HeliConfig PristineCfg = new HeliConfig();
        private static readonly FlightModelBlock PristineModel = new FlightModelBlock();

        /// <summary>
        /// Holds one refresher per successfully wired row, in binding order, and RefreshAll replays
        /// all of them.
        /// </summary>
        private readonly List<System.Action> _pull = new List<System.Action>();

        private HeliConfig _config;
        private FlightModelBlock _profile;
        /// <summary>
        /// When this is null, saving writes the edited profile into the config's FlightModel
        /// instead of a per-class profile.
        /// </summary>
        private string _activeClass;

        public override bool SupportsDefaults => true;

        // ---------- XUiController lifecycle ----------

        public override void Init()
        {
            base.Init();

            // The window edits a clone, so nothing it changes reaches the live config until the
            // save step.
            _config = Clone(ConfigIO.Current);
            _activeClass = ProfileStore.ActiveClass;
            // The profile is also a clone of the active class's base model, so it can be discarded
            // without touching the store.
            _profile = CloneModel(ProfileStore.BaseModel(_activeClass));

            // Every getter and setter lambda reads the _config field each time it runs, so a row
            // keeps targeting the current copy after save, discard or reset replace that copy.
            BindFloat("KbPitch",      () => _config.Keyboard.Pitch,      v => _config.Keyboard.Pitch = v,      PristineCfg.Keyboard.Pitch);
            BindFloat("KbRoll",       () => _config.Keyboard.Roll,       v => _config.Keyboard.Roll = v,       PristineCfg.Keyboard.Roll);
            BindFloat("KbYaw",        () => _config.Keyboard.Yaw,        v => _config.Keyboard.Yaw = v,        PristineCfg.Keyboard.Yaw);
            BindFloat("KbCollective", () => _config.Keyboard.Collective, v => _config.Keyboard.Collective = v, PristineCfg.Keyboard.Collective);
            BindFloat("KbSmoothing",  () => _config.Keyboard.SmoothingTime, v => _config.Keyboard.SmoothingTime = v, PristineCfg.Keyboard.SmoothingTime);

            BindFloat("GpPitch",      () => _config.Gamepad.Pitch,      v => _config.Gamepad.Pitch = v,      PristineCfg.Gamepad.Pitch);
            BindFloat("GpRoll",       () => _config.Gamepad.Roll,       v => _config.Gamepad.Roll = v,       PristineCfg.Gamepad.Roll);
            BindFloat("GpYaw",        () => _config.Gamepad.Yaw,        v => _config.Gamepad.Yaw = v,        PristineCfg.Gamepad.Yaw);
            BindFloat("GpCollective", () => _config.Gamepad.Collective, v => _config.Gamepad.Collective = v, PristineCfg.Gamepad.Collective);
            BindFloat("GpDeadZone",   () => _config.Gamepad.DeadZone,   v => _config.Gamepad.DeadZone = v,   PristineCfg.Gamepad.DeadZone);
            BindFloat("GpCurve",      () => _config.Gamepad.ResponseCurve, v => _config.Gamepad.ResponseCurve = v, PristineCfg.Gamepad.ResponseCurve);

            BindBool("InvPitch",      () => _config.Invert.Pitch,      v => _config.Invert.Pitch = v,      PristineCfg.Invert.Pitch);
            BindBool("InvRoll",       () => _config.Invert.Roll,       v => _config.Invert.Roll = v,       PristineCfg.Invert.Roll);
            BindBool("InvYaw",        () => _config.Invert.Yaw,        v => _config.Invert.Yaw = v,        PristineCfg.Invert.Yaw);
            BindBool("InvCollective", () => _config.Invert.Collective, v => _config.Invert.Collective = v, PristineCfg.Invert.Collective);
            // The manual-mode hover sink rate is a config value, not a profile value, so it is
            // saved through ConfigIO like the input rows.
            BindFloat("ManualSink",   () => _config.ManualMode.HoverSinkRate, v => _config.ManualMode.HoverSinkRate = v, PristineCfg.ManualMode.HoverSinkRate);

            // Flight model - edits the profile of the active helicopter class.
            BindModelFloat("HoverAssist",     () => _profile.HoverAssist,     v => _profile.HoverAssist = v,     PristineModel.HoverAssist);
            // These lambdas read the _profile field each time, so a row keeps following the
            // current profile copy after it is reloaded or reset.
            BindModelFloat("BankCompensation",() => _profile.BankCompensation,v => _profile.BankCompensation = v,PristineModel.BankCompensation);
            BindModelFloat("AutoLevel",       () => _profile.AutoLevel,       v => _profile.AutoLevel = v,       PristineModel.AutoLevel);
            BindModelFloat("ClimbRate",       () => _profile.ClimbRate,       v => _profile.ClimbRate = v,       PristineModel.ClimbRate);
            BindModelFloat("ForwardThrust",   () => _profile.ForwardThrust,   v => _profile.ForwardThrust = v,   PristineModel.ForwardThrust);
            BindModelFloat("MaxPitch",        () => _profile.MaxPitchAngle,   v => _profile.MaxPitchAngle = v,   PristineModel.MaxPitchAngle);
            // The row with id Weight edits RotationalInertia.
            BindModelFloat("Weight",          () => _profile.RotationalInertia,v => _profile.RotationalInertia = v,PristineModel.RotationalInertia);
            BindModelFloat("TurnCoordination",() => _profile.TurnCoordination,v => _profile.TurnCoordination = v,PristineModel.TurnCoordination);
            BindModelFloat("LateralDrag",     () => _profile.LateralDrag,     v => _profile.LateralDrag = v,     PristineModel.LateralDrag);

            // The button is optional, and if it is missing no handler is attached.
            var openControls = GetChildById("btnOpenControls") as XUiC_SimpleButton;
            if (openControls != null)
                openControls.OnPressed += (_, __) => OpenVanillaControls();
        }

        /// <summary>
        /// Wires one row: pull shows the bound value in the combo, apply pushes the combo's
        /// selection back through the bound setter, discard/defaults reset the bound value and
        /// re-pull, and changed/default compare against the bound getter.
        /// </summary>
        private void BindFloat(string id, Func<float> get, Action<float> set, float fallback)
            => Wire<XUiC_ComboBoxFloat, double>(id, () => get(), v => set((float)v), fallback);

        /// <summary>
        /// Bool rows go straight through Wire, because the combo's value type already matches the
        /// bound type.
        /// </summary>
        private void BindBool(string id, Func<bool> get, Action<bool> set, bool fallback)
            => Wire<XUiC_ComboBoxBool, bool>(id, get, set, fallback);

        /// <summary>
        /// This is wired the same way as BindFloat, with the float widened to double for the combo
        /// and narrowed back when applied.
        /// </summary>
        private void BindModelFloat(string id, Func<float> get, Action<float> set, float fallback)
            => Wire<XUiC_ComboBoxFloat, double>(id, () => get(), v => set((float)v), fallback);

        /// <summary>
        /// TValue must be the value type of the TCombo that is found, because the cast below goes
        /// through object and throws if the found child is not an XUiC_ComboBox&lt;TValue&gt;.
        /// </summary>
        private void Wire<TCombo, TValue>(string id, Func<TValue> get, Action<TValue> set, TValue fallback)
            where TCombo : XUiController
        {
            var entryId = "Option" + id;
            var entry = GetChildById(entryId) as XUiC_OptionEntryCustom;
            // A missing entry or combo only logs a warning and skips the row, so that row never
            // enters _pull and RefreshAll ignores it.
            if (entry == null) { Log.Warn($"Settings window is missing option entry '{entryId}'."); return; }

            var found = entry.GetChildByType<TCombo>();
            if (found == null) { Log.Warn($"Option entry '{entryId}' has no {typeof(TCombo).Name} child."); return; }
            var combo = (XUiC_ComboBox<TValue>)(object)found;

            // This value is captured once when Init runs, so the row's DiscardChanges always
            // restores the value from that moment.
            var original = get();   // revert target: the value at window open
            System.Action pull = () => combo.Value = get();
            _pull.Add(pull);
            // The combo is filled immediately, so the row shows the working value as soon as the
            // window is built.
            pull();

            entry.GetSettingValue = pull;
            // Applying writes only to the working copy, and nothing is persisted until
            // doSaveChangesInternal runs.
            entry.ApplyChanges = _ => set(combo.Value);
            entry.DiscardChanges = delegate { set(original); pull(); };
            entry.ResetDefaults = delegate { set(fallback); pull(); };
            // For float rows both sides are floats widened to double, so a value that came from
            // the same float compares exactly; for example, 0.1f becomes 0.10000000149 on both
            // sides.
            entry.IsChangedDelegate = () => !Equals(combo.Value, get());
            entry.IsDefaultDelegate = () => Equals(get(), fallback);
        }

        public override void doSaveChangesInternal()
        {
            // The working copies are persisted after the base save step has run.
            base.doSaveChangesInternal();

            if (_activeClass != null)
                ProfileStore.Save(_activeClass, CloneModel(_profile));
            else
                _config.FlightModel = CloneModel(_profile);

            // The window's config copy is handed over here, and it is re-cloned two lines below so
            // later edits go to a new object rather than the one just adopted.
            ConfigIO.Adopt(_config);
            HeliRegistry.InvalidateCache();     // next seat entry picks up any model change
            _config = Clone(ConfigIO.Current);
            // The profile is re-read from the store so the window shows what was actually saved.
            _profile = CloneModel(ProfileStore.BaseModel(_activeClass));
            RefreshAll();
        }

        public override void doDiscardChangesInternal()
        {
            base.doDiscardChangesInternal();
            // Discard drops all pending edits by reloading both working copies from the stored
            // config and profile.
            _config = Clone(ConfigIO.Current);
            _profile = CloneModel(ProfileStore.BaseModel(_activeClass));
            RefreshAll();
        }

        public override void doResetToDefaultsInternal()
        {
            base.doResetToDefaultsInternal();
            // Reset only replaces the working copies with defaults, so nothing is persisted until
            // the user saves.
            _config = new HeliConfig();
            _profile = new FlightModelBlock();
            RefreshAll();
        }

        private void RefreshAll()
        {
            // Each pull copies the working value into its combo before the bindings refresh and
            // the window is marked dirty.
            foreach (var p in _pull) p();
            RefreshBindingsSelfAndChildren();
            IsDirty = true;
        }

        /// <summary>
        /// Closes this window and opens the vanilla Controls options window.
        /// </summary>
        private void OpenVanillaControls()
        {
            // This window is closed first, so the two modal windows are not open at the same time.
            xui.playerUI.windowManager.Close(HeliSettingsWindow.WindowGroupName);
            xui.playerUI.windowManager.Open(XUiC_OptionsControls.ID, _bModal: true);
        }

        // ---- Deep clone: edits must be discardable, so all work happens on a copy ----

        private static HeliConfig Clone(HeliConfig source)
            => JsonConvert.DeserializeObject<HeliConfig>(JsonConvert.SerializeObject(source)) ?? new HeliConfig();

        /// <summary>
        /// The JSON round trip makes a deep copy, and because a null source serializes to "null"
        /// and deserializes to null, the fallback then supplies a fresh default block.
        /// </summary>
        private static FlightModelBlock CloneModel(FlightModelBlock source)
            => JsonConvert.DeserializeObject<FlightModelBlock>(JsonConvert.SerializeObject(source))
               ?? new FlightModelBlock();

        /// <summary>
        /// Values this window computes rather than reading from XML.
        /// </summary>
        public override bool GetBindingValueInternal(ref string _value, string _bindingName)
        {
            // Only these two binding names are computed here, and all others fall through to the
            // base class.
            switch (_bindingName)
            {
                case "heliConfigPath":
                    _value = ConfigIO.ConfigPath;
                    return true;
                case "heliProfileName":
                    // With no active class, a fixed text replaces the profile label.
                    _value = _activeClass != null
                        ? ProfileStore.Label(_activeClass)
                        : "Default (fly a helicopter to tune it specifically)";
                    return true;
                default:
                    return base.GetBindingValueInternal(ref _value, _bindingName);
            }
        }
    }
}
