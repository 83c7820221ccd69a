// Stand-in for Valheim's game code (the game can't be had here): the environment (fog) and the zone system (ground, water, global keys).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_fogDensity = 0.01f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        SetEnv(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(float dt)
    {
        RenderSettings.fogDensity = m_fogDensity;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public Func<float, float, float> m_heightAt; // host: the ground height at x, z
    public HashSet<string> m_globalKeys = new HashSet<string>(); // host: may fill it

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public float GetGroundHeight(Vector3 p)
    {
        return m_heightAt != null ? m_heightAt(p.x, p.z) : m_waterLevel - 10f;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name);
    }
}
