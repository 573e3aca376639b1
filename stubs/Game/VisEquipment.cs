// Stand-in for the game's VisEquipment: not the game; only what the mod calls.
// Shows the equipped items: an instance of each item's prefab (its "attach" child when it has one) on the hand or back joint.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backMelee;
    public Transform m_backTwohandedMelee;
    public Transform m_backBow;
    public Transform m_backTool;
    public Transform m_backAtgeir;
    public bool m_useAllTrails;

    // What should be shown, by prefab name.
    private string m_rightItem = "";
    private string m_leftItem = "";
    private string m_rightBackItem = "";
    private int m_modelIndex;

    // What is shown.
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private int m_currentRightBackItemHash;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
    }

    /// <summary>
    /// The variant argument is ignored in this stub; the game's VisEquipment keeps it and uses it
    /// to pick the item's style variant.
    /// </summary>
    public void SetLeftItem(string name, int variant = 0)
    {
        m_leftItem = name ?? "";
    }

    public void SetRightBackItem(string name)
    {
        m_rightBackItem = name ?? "";
    }

    // Turns the weapon trails on or off: all of this body's, or the right hand item's.
    public void SetWeaponTrails(bool enabled)
    {
        var root = m_useAllTrails ? gameObject : m_rightItemInstance;
        if (root == null)
        {
            return;
        }
        foreach (var trail in root.GetComponentsInChildren<MeleeWeaponTrail>())
        {
            trail.Emit = enabled;
        }
    }

    public int GetModelIndex()
    {
        return m_modelIndex;
    }

    /// <summary>
    /// Only the index is stored in this stub, and any value is accepted; the game's SetModel also
    /// rejects an index outside its models and switches the body's model.
    /// </summary>
    public void SetModel(int index)
    {
        m_modelIndex = index;
    }

    private void Update()
    {
        UpdateVisuals();
    }

    public void UpdateVisuals()
    {
        var right = Hash(m_rightItem);
        if (right != m_currentRightItemHash)
        {
            Remove(ref m_rightItemInstance);
            m_currentRightItemHash = right;
            m_rightItemInstance = AttachItem(right, m_rightHand);
        }
        var left = Hash(m_leftItem);
        if (left != m_currentLeftItemHash)
        {
            Remove(ref m_leftItemInstance);
            m_currentLeftItemHash = left;
            m_leftItemInstance = AttachItem(left, m_leftHand);
        }
        var back = Hash(m_rightBackItem);
        if (back != m_currentRightBackItemHash)
        {
            Remove(ref m_rightBackItemInstance);
            m_currentRightBackItemHash = back;
            m_rightBackItemInstance = AttachItem(back, BackJoint(back));
        }
    }

    private static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    private static void Remove(ref GameObject instance)
    {
        if (instance != null)
        {
            Destroy(instance);
        }
        instance = null;
    }

    // The back joint for the item's kind, like the game's: swords on the melee joint, two-handers, tools and so on on theirs.
    private Transform BackJoint(int hash)
    {
        var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return m_backMelee;
        }
        switch (drop.m_itemData.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return m_backTwohandedMelee;
            case ItemDrop.ItemData.ItemType.Bow:
                return m_backBow;
            case ItemDrop.ItemData.ItemType.Tool:
                return m_backTool;
            case ItemDrop.ItemData.ItemType.Shield:
                return m_backShield;
            case ItemDrop.ItemData.ItemType.AttachAtgeir:
                return m_backAtgeir;
            default:
                return m_backMelee;
        }
    }

    private GameObject AttachItem(int hash, Transform joint)
    {
        if (hash == 0 || joint == null || ObjectDB.instance == null)
        {
            return null;
        }
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        if (prefab == null)
        {
            return null;
        }
        var attach = prefab.transform.Find("attach");
        var source = attach != null ? attach.gameObject : prefab;
        var instance = Instantiate(source, joint, false);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.SetActive(true);
        return instance;
    }
}
