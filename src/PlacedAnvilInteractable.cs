/*
 * The component on each placed anvil. The game's interaction with it opens the anvil window, and
 * its alternate interaction (right-click) starts moving it.
 */
using Cleverous.VaultInventory;
using Tableflip;

namespace GarreRel.FateMinecraftAnvil
{
    internal sealed class PlacedAnvilInteractable : InteractableSceneObject
    {
        private AnvilManager manager;

        /// <summary>
        /// The record this anvil was spawned from, the same object held in the save file.
        /// </summary>
        public AnvilRecord Record { get; private set; }

        public void Init(AnvilManager owner, AnvilRecord record)
        {
            manager = owner;
            Record = record;
        }

        public override void Interact(Character user)
        {
            if (manager != null) manager.OpenAnvil(Record);
        }

        public override void InteractAlternate(Character user)
        {
            if (manager != null) manager.BeginReposition(Record);
        }
    }
}
