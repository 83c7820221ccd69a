// Stand-in for Valheim's game code (the game can't be had here): ZInput, the game's named buttons.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    public static bool m_gamepadActive; // host:

    private static readonly HashSet<string> Held = new HashSet<string>();
    private static readonly HashSet<string> Down = new HashSet<string>();
    private static readonly HashSet<string> Up = new HashSet<string>();

    // host: a button pressed (down on the next frame, held until let go).
    public static void Hold(string name)
    {
        if (Held.Add(name))
        {
            Down.Add(name);
        }
    }

    // host: a button let go (up on the next frame).
    public static void Let(string name)
    {
        if (Held.Remove(name))
        {
            Up.Add(name);
        }
    }

    // host: after each Engine.Frame, the one-frame down and up states end.
    public static void EndFrame()
    {
        Down.Clear();
        Up.Clear();
    }

    public static bool IsGamepadActive()
    {
        return m_gamepadActive;
    }

    public static bool GetButtonDown(string name)
    {
        return Down.Contains(name);
    }

    public static bool GetButton(string name)
    {
        return Held.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        return Up.Contains(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel()
    {
        return Input.mouseScrollDelta.y;
    }
}
