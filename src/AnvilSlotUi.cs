/*
 * Keeps three visual flags for one anvil window slot, hover, drop highlight and armed, and colours
 * its background and border images from them. Each setter returns early when the value is
 * unchanged, so the images are recoloured only when a flag actually flips.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GarreRel.FateMinecraftAnvil
{
    internal sealed class AnvilSlotUi : MonoBehaviour
    {
        public int slotNumber;
        public Color normalColor = new Color32(58, 48, 35, 255);
        public Color hoverColor = new Color32(84, 69, 47, 255);
        public Color armedColor = new Color32(112, 86, 40, 255);
        public Color normalBorder = new Color32(150, 116, 60, 255);
        public Color hoverBorder = new Color32(214, 170, 88, 255);
        public Color armedBorder = new Color32(242, 204, 115, 255);
        public Image bgImage;
        public Image borderImage;
        public Image iconImage;
        private bool hovered;
        private bool armed;
        private bool dropHighlight;

        public void SetArmed(bool value)
        {
            if (armed == value) return;
            armed = value;
            ApplyColor();
        }

        public void SetDropHighlight(bool value)
        {
            if (dropHighlight == value) return;
            dropHighlight = value;
            ApplyColor();
        }

        public void SetHover(bool value)
        {
            if (hovered == value) return;
            hovered = value;
            ApplyColor();
        }

        private void ApplyColor()
        {
            // Hover and drop highlight share the same lit colours, and armed outranks both. For
            // example, armed plus hovered shows armedColor and armedBorder.
            bool lit = hovered || dropHighlight;
            // Either image may be unassigned; each one present is coloured on its own.
            if (bgImage != null)
            {
                bgImage.color = armed ? armedColor : (lit ? hoverColor : normalColor);
            }
            if (borderImage != null)
            {
                borderImage.color = armed ? armedBorder : (lit ? hoverBorder : normalBorder);
            }
        }
    }
}
