// Stand-in for Valheim's game code (the game can't be had here): characters, the player, what they wield and their animation events.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private ZNetView m_nview;
    public Transform m_eye;

    // host: the states the game would work out.
    public bool m_attached;
    public bool m_attachedToShip;
    public Transform m_attachPoint;
    public bool m_onGround = true;
    public bool m_crouching;
    public bool m_swimming;
    public Vector3 m_velocity;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void LateUpdate()
    {
        CharacterAnimEvent animEvent = GetComponentInChildren<CharacterAnimEvent>();
        if (animEvent != null)
        {
            animEvent.CustomLateUpdate();
        }
    }

    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attachedToShip;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool IsOnGround() => m_onGround;
    public bool IsCrouching() => m_crouching;
    public bool IsSwimming() => m_swimming;
    public Vector3 GetVelocity() => m_velocity;

    public GameObject GetVisual()
    {
        Transform visual = transform.Find("Visual");
        return visual != null ? visual.gameObject : null;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        // This stub prints every character's message to the console, where the game shows it on
        // its message HUD.
        Console.Out.WriteLine("[message " + type + "] " + Localization.instance.Localize(msg));
    }
}

public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    private Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory();
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Wields the item in the right hand.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        // Every item goes to the right hand, and the method always returns true. The game's
        // Humanoid picks the slot by item type and can refuse an item.
        m_rightItem = item;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetRightItem(item);
        }
        return true;
    }

    public void UnequipAll()
    {
        EquipItem(null);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer; // host: sets it
    private static readonly List<Player> s_players = new List<Player>();

    // host: where the player looks (degrees, up positive) and what the player is doing.
    public float m_lookPitch;
    public float m_lookYaw;
    public bool m_placeMode;
    public bool m_inCutscene;
    public string m_playerName = "";

    // host: what SetControls received, for the host's print.
    public bool m_attackInput;
    public bool m_secondaryAttackInput;
    public bool m_blockInput;
    public bool m_runInput;

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }

    // The local player's controls and look; remote players are moved by the network.
    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }

        bool pad = ZInput.IsGamepadActive();
        bool Down(string button) => ZInput.GetButtonDown(button) || (pad && ZInput.GetButtonDown("Joy" + button));
        bool Hold(string button) => ZInput.GetButton(button) || (pad && ZInput.GetButton("Joy" + button));
        SetControls(Vector3.zero, Down("Attack"), Hold("Attack"), Down("SecondaryAttack"), Hold("SecondaryAttack"),
            Down("Block"), Hold("Block"), false, false, Hold("Run"), false);

        if (AlwaysRotateCamera())
        {
            transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        }
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.Euler(0f, m_lookYaw, 0f) * Quaternion.Euler(-m_lookPitch, 0f, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // This stub only records the attack, block and run flags. It ignores movement, jump,
        // crouch, autorun and dodge, which the game's Player acts on.
        m_attackInput = attack || attackHold;
        m_secondaryAttackInput = secondaryAttack || secondaryAttackHold;
        m_blockInput = block || blockHold;
        m_runInput = run;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AlwaysRotateCamera()
    {
        // This always returns false, so Update never turns the body to m_lookYaw; the game works
        // this out from the player's state.
        return false;
    }

    public bool InPlaceMode() => m_placeMode;
    public bool InCutscene() => m_inCutscene;

    // The build menu's pieces: there is no build menu here.
    private void UpdateAvailablePiecesList()
    {
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private GameObject m_rightItemInstance;

    // The item's "attach" part, copied into the right hand; null empties the hand.
    public void SetRightItem(ItemDrop.ItemData item)
    {
        if (m_rightItemInstance != null)
        {
            UnityEngine.Object.Destroy(m_rightItemInstance);
        }
        m_rightItemInstance = null;

        Transform attach = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        if (attach == null)
        {
            return;
        }
        Transform hand = m_rightHand != null ? m_rightHand : transform;
        m_rightItemInstance = UnityEngine.Object.Instantiate(attach.gameObject, hand);
        m_rightItemInstance.SetActive(true);
        m_rightItemInstance.transform.localPosition = Vector3.zero;
        m_rightItemInstance.transform.localRotation = attach.localRotation;
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;
    private VisEquipment m_visEquipment;
    public float m_lookAtWeight = 0.5f;
    public float m_bodyLookWeight = 0.1f;
    public float m_headLookWeight = 1f;
    public float m_eyeLookWeight = 0.5f;
    public float m_lookClamp = 0.5f;

    private void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
        m_visEquipment = GetComponentInParent<VisEquipment>();
    }

    // The game's look-at.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAnimatorIK(int layerIndex)
    {
        if (m_animator != null)
        {
            m_animator.SetLookAtWeight(m_lookAtWeight, m_bodyLookWeight, m_headLookWeight, m_eyeLookWeight, m_lookClamp);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomLateUpdate()
    {
        if (m_character == null)
        {
            m_character = GetComponentInParent<Character>();
        }
    }
}

public class Chair : MonoBehaviour
{
}

public class ShipControlls : MonoBehaviour
{
}

public class Bed : MonoBehaviour
{
}
