/*
 * Stand-in for the game's own API (global namespace): mod loading, log, entities and vehicles, the
 * world, the local player's input and UI, tooltips and localization. Only what the mod uses and the
 * example host needs to run it; the game's own vehicle physics are not rebuilt, so the vanilla
 * vehicle methods do the plain minimum for a vehicle the mod leaves alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using InControl;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Path;
}

public static class Log
{
    public static void Out(string _s) => Console.WriteLine("INF " + _s);
    public static void Warning(string _s) => Console.WriteLine("WRN " + _s);
    public static void Error(string _s) => Console.WriteLine("ERR " + _s);
}

public static class Utils
{
    public static float FastAbs(float _f) => _f < 0f ? -_f : _f;
}

public class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();
    public string entityClassName;
}

public class World
{
    /// <summary>The host's world is flat ground at this height.</summary>
    public float groundHeight;
    public float GetHeightAt(float _x, float _z) => groundHeight;
}

public class Entity
{
    public int entityClass;
    public Vector3 position;
    public World world;
}

public class EntityPlayerLocal : Entity
{
    internal LocalPlayerUI playerUI;
}

public class MovementInput { }

public class VehicleEngine
{
    public bool isRunning;
}

public class Vehicle
{
    public float tiltUpForce = 1f, AirDragVelScale = 0.99f, AirDragAngVelScale = 0.98f;
    public float fuel;
    public float GetFuelLevel() => fuel;
}

public class EntityVehicle : Entity
{
    public class Force
    {
        public enum Type { Push }
        public Type type;
        public int trigger;
        public Vector3 force;
    }

    public class Motor
    {
        public enum Type { Rotor }
        public Type type;
        public float rpm, rpmMax;
        public VehicleEngine engine;
    }

    public List<Force> forces = new List<Force>();
    public List<Motor> motors = new List<Motor>();
    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public Transform PhysicsTransform;
    public Entity AttachedMainEntity;
    public bool hasDriver;
    public MovementInput movementInput;

    /// <summary>Each frame for the rider: the engines run while there is a driver and fuel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void MoveByAttachedEntity(EntityPlayerLocal _player)
    {
        foreach (var m in motors)
            if (m.engine != null) m.engine.isRunning = hasDriver && vehicle.GetFuelLevel() > 0f;
    }

    /// <summary>Each fixed step: the game's wheel and engine forces are not rebuilt here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void FixedUpdateForces() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DriverRemoved()
    {
        hasDriver = false;
        AttachedMainEntity = null;
        foreach (var m in motors)
            if (m.engine != null) m.engine.isRunning = false;
    }
}

public static class PlayerActionData
{
    public const string GroupVehicle = "Vehicle";

    public enum EAppliesToInputType { KbmOnly, ControllerOnly, KbmAndController }

    public class ActionUserData
    {
        public readonly string LocName, LocDescription, Group;
        public readonly EAppliesToInputType AppliesTo;
        public readonly bool[] Flags;

        public ActionUserData(string _locName, string _locDescription, string _group,
            EAppliesToInputType _appliesTo, params bool[] _flags)
        {
            LocName = _locName; LocDescription = _locDescription; Group = _group;
            AppliesTo = _appliesTo; Flags = _flags;
        }
    }
}

/// <summary>The game's vehicle actions: its own stick axes, bound to the pad's sticks. Each Y grows
/// as its stick is pushed up.</summary>
public class PlayerActionsVehicle : PlayerActionSet
{
    public readonly PlayerTwoAxisAction LeftStick, Look;
    public readonly List<PlayerAction> ControllerRebindableActions = new List<PlayerAction>();

    public PlayerActionsVehicle()
    {
        LeftStick = Stick("Move", InputControlType.LeftStickLeft, InputControlType.LeftStickRight, InputControlType.LeftStickDown, InputControlType.LeftStickUp);
        Look = Stick("Look", InputControlType.RightStickLeft, InputControlType.RightStickRight, InputControlType.RightStickDown, InputControlType.RightStickUp);
    }

    private PlayerTwoAxisAction Stick(string name, params InputControlType[] directions)
    {
        var a = directions.Select(d =>
        {
            var action = CreatePlayerAction(name + d);
            action.AddDefaultBinding(d);
            return action;
        }).ToArray();
        return CreateTwoAxisPlayerAction(a[0], a[1], a[2], a[3]);
    }
}

public class PlayerActionsLocal
{
    public readonly PlayerActionsVehicle VehicleActions = new PlayerActionsVehicle();
}

public class LocalPlayerUI
{
    public readonly PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public readonly GUIWindowManager windowManager;
    public readonly EntityPlayerLocal entityPlayer;

    public LocalPlayerUI(EntityPlayerLocal _player)
    {
        entityPlayer = _player;
        _player.playerUI = this;
        windowManager = new GUIWindowManager(this);
    }

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player) => _player?.playerUI;
}

public static class GameManager
{
    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _arg, string _sound,
        Action _callback, bool _showImmediately, bool _pinTooltip, float _timeout)
        => Console.WriteLine("TOOLTIP " + _text);
}

public static class Localization
{
    private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

    public static string Get(string _key) => Texts.TryGetValue(_key, out var text) ? text : _key;

    /// <summary>Reads a mod's Config/Localization.txt: a header naming the columns, then a key and its
    /// texts a line; the english column runs to the end of the line.</summary>
    public static void LoadFile(string path)
    {
        var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        int english = Array.IndexOf(lines[0].Split(','), "english");
        foreach (var fields in lines.Skip(1).Select(l => l.Split(',')))
            Texts[fields[0]] = string.Join(",", fields.Skip(english));
    }
}
