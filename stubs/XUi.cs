/*
 * Stand-in for the game's XUi: the window manager builds a window group's controller tree from the
 * loaded mods' Config/XUi/xui.xml and windows.xml (an element's controller attribute names its
 * class, its name is its id, a text attribute makes it a label), and the game's own Controls and
 * Controller options screens list the vehicle action set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using InControl;

/// <summary>
/// Open ignores a name that is already open, builds the game's Controls or Controller screen for
/// those two ids, and otherwise copies the first window_group named after the id from the mods'
/// xui.xml. It then fills that group with the same-named windows from windows.xml, building a
/// controller class found by simple name in any loaded assembly. Init then runs down the tree, and
/// each label's {name} is filled by walking up through its parents until one answers
/// GetBindingValueInternal. A name that nothing answers is left as written. The dialog's Apply,
/// Discard and Defaults buttons call every option entry's delegate first and then the matching
/// virtual hook, and Defaults does nothing unless SupportsDefaults is true.
/// </summary>
public class XUi
{
    /// <summary>The folders of the loaded mods, whose XUi files the window manager reads.</summary>
    public static readonly List<string> ModFolders = new List<string>();

    public LocalPlayerUI playerUI;
}

public class XUiController
{
    public readonly List<XUiController> Children = new List<XUiController>();
    public XUiController Parent;
    public XUi xui;
    public string Id;
    /// <summary>A label's text as written, and as shown with its {bindings} resolved.</summary>
    public string Text, Shown;

    public bool IsDirty { get; set; }

    public virtual void Init()
    {
        foreach (var c in Children) c.Init();
    }

    public IEnumerable<XUiController> Descendants()
        => Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));

    public XUiController GetChildById(string _id) => Descendants().FirstOrDefault(c => c.Id == _id);

    public T GetChildByType<T>() where T : XUiController => Descendants().OfType<T>().FirstOrDefault();

    public void AddChild(XUiController child)
    {
        child.Parent = this;
        child.xui = xui;
        Children.Add(child);
    }

    public void RefreshBindingsSelfAndChildren()
    {
        if (Text != null) Shown = Regex.Replace(Text, @"\{(\w+)\}", m => Binding(m.Groups[1].Value));
        foreach (var c in Children) c.RefreshBindingsSelfAndChildren();
    }

    private string Binding(string name)
    {
        for (var c = this; c != null; c = c.Parent)
        {
            string value = null;
            if (c.GetBindingValueInternal(ref value, name)) return value;
        }
        return "{" + name + "}";
    }

    public virtual bool GetBindingValueInternal(ref string _value, string _bindingName) => false;
}

public class XUiC_OptionsDialogBase : XUiController
{
    public virtual bool SupportsDefaults => false;

    private IEnumerable<XUiC_OptionEntryCustom> Entries => Descendants().OfType<XUiC_OptionEntryCustom>();

    /// <summary>The Apply button.</summary>
    public void Apply()
    {
        foreach (var e in Entries) e.ApplyChanges?.Invoke(e);
        doSaveChangesInternal();
    }

    /// <summary>The Discard button.</summary>
    public void Discard()
    {
        foreach (var e in Entries) e.DiscardChanges?.Invoke();
        doDiscardChangesInternal();
    }

    /// <summary>The Defaults button, shown where the dialog supports it.</summary>
    public void Defaults()
    {
        if (!SupportsDefaults) return;
        foreach (var e in Entries) e.ResetDefaults?.Invoke();
        doResetToDefaultsInternal();
    }

    public virtual void doSaveChangesInternal() { }
    public virtual void doDiscardChangesInternal() { }
    public virtual void doResetToDefaultsInternal() { }
}

/// <summary>An option row whose behaviour the window's controller supplies.</summary>
public class XUiC_OptionEntryCustom : XUiController
{
    public Action GetSettingValue, DiscardChanges, ResetDefaults;
    public Action<XUiC_OptionEntryCustom> ApplyChanges;
    public Func<bool> IsChangedDelegate, IsDefaultDelegate;
}

public class XUiC_ComboBox<T> : XUiController
{
    public T Value;
    public override string ToString()
        => Value is IFormattable f ? f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : Value?.ToString();
}

public class XUiC_ComboBoxFloat : XUiC_ComboBox<double> { }

public class XUiC_ComboBoxBool : XUiC_ComboBox<bool> { }

public class XUiC_SimpleButton : XUiController
{
    public event Action<XUiController, int> OnPressed;
    public void Press() => OnPressed?.Invoke(this, 0);
}

/// <summary>The game's Controls screen: every vehicle action with its keys.</summary>
public class XUiC_OptionsControls : XUiController
{
    public static string ID = "optionsControls";

    public override void Init()
    {
        base.Init();
        createControlsEntries();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void createControlsEntries()
        => ListActions(this, xui.playerUI.playerInput.VehicleActions.Actions, b => b is Key);

    internal static void ListActions(XUiController screen, IEnumerable<PlayerAction> actions, Func<object, bool> shown)
    {
        foreach (var a in actions)
        {
            string name = a.UserData is PlayerActionData.ActionUserData d ? Localization.Get(d.LocName) : a.Name;
            var bindings = a.Bindings.Where(shown).ToList();
            screen.AddChild(new XUiController { Text = name + ": " + (bindings.Count == 0 ? "-" : string.Join(", ", bindings)) });
        }
    }
}

/// <summary>The game's Controller screen: the pad-rebindable vehicle actions with their pad bindings.</summary>
public class XUiC_OptionsController : XUiController
{
    public static string ID = "optionsController";

    public override void Init()
    {
        base.Init();
        createControlsEntries();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void createControlsEntries()
        => XUiC_OptionsControls.ListActions(this, xui.playerUI.playerInput.VehicleActions.ControllerRebindableActions, b => b is InputControlType);
}

public class GUIWindowManager
{
    /// <summary>The open window groups, the newest last; each root's Id is the group's name.</summary>
    public readonly List<XUiController> OpenWindows = new List<XUiController>();
    private readonly HashSet<string> _modal = new HashSet<string>();
    private readonly LocalPlayerUI _playerUI;

    public GUIWindowManager(LocalPlayerUI playerUI) { _playerUI = playerUI; }

    public bool IsWindowOpen(string _windowName) => OpenWindows.Any(w => w.Id == _windowName);

    public bool IsModalWindowOpen() => _modal.Count > 0;

    public void Open(string _windowName, bool _bModal)
    {
        if (IsWindowOpen(_windowName)) return;
        var root = _windowName == XUiC_OptionsControls.ID ? new XUiC_OptionsControls()
            : _windowName == XUiC_OptionsController.ID ? new XUiC_OptionsController()
            : new XUiController();
        root.Id = _windowName;
        root.xui = new XUi { playerUI = _playerUI };
        if (root.GetType() == typeof(XUiController) && !BuildGroup(root))
        {
            Log.Error("XUi: no window group named " + _windowName);
            return;
        }
        OpenWindows.Add(root);
        if (_bModal) _modal.Add(_windowName);
        root.Init();
        root.RefreshBindingsSelfAndChildren();
    }

    public void Close(string _windowName)
    {
        OpenWindows.RemoveAll(w => w.Id == _windowName);
        _modal.Remove(_windowName);
    }

    private static bool BuildGroup(XUiController root)
    {
        var folders = XUi.ModFolders.Select(f => Path.Combine(f, "Config", "XUi")).Where(Directory.Exists).ToList();
        var windows = folders.Where(d => File.Exists(Path.Combine(d, "windows.xml")))
            .SelectMany(d => XDocument.Load(Path.Combine(d, "windows.xml")).Descendants("window")).ToList();
        var group = folders.Where(d => File.Exists(Path.Combine(d, "xui.xml")))
            .SelectMany(d => XDocument.Load(Path.Combine(d, "xui.xml")).Descendants("window_group"))
            .FirstOrDefault(g => (string)g.Attribute("name") == root.Id);
        if (group == null) return false;
        foreach (var name in group.Elements("window").Select(w => (string)w.Attribute("name")))
        {
            var window = windows.FirstOrDefault(w => (string)w.Attribute("name") == name);
            if (window != null) Build(root, window);
        }
        return true;
    }

    private static void Build(XUiController parent, XElement element)
    {
        string controller = (string)element.Attribute("controller");
        var type = controller == null ? typeof(XUiController) : FindType(controller);
        var c = (XUiController)Activator.CreateInstance(type);
        c.Id = (string)element.Attribute("name");
        c.Text = (string)element.Attribute("text");
        parent.AddChild(c);
        foreach (var child in element.Elements()) Build(c, child);
    }

    private static Type FindType(string name)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = asm.GetTypes(); } catch { continue; }
            var t = types.FirstOrDefault(x => x.Name == name && typeof(XUiController).IsAssignableFrom(x));
            if (t != null) return t;
        }
        throw new InvalidOperationException("XUi: no controller class " + name);
    }
}
