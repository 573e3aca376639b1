// Stand-in for the game's Piece (only its Requirement, a recipe ingredient): not the game; only what the mod calls.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        // the upgrade idol: needed for upgrades only
        public bool m_upgraderResource;
    }
}
