using UnityEngine;

namespace TaleSpireTiltFive
{
    // A GM seat chip: a small disc in a seat's colour labelled "P<seat>" ("none"
    // for seat 0, nobody), with a ring that lights up when hovered or held.
    internal class SeatChip
    {
        const float SizeCm = 3.2f;

        internal GameObject Root;
        internal int Seat;
        Transform body;             // scaled by Show; WandInteraction scales Root
        MeshRenderer disc, ring;
        Color color;

        internal static SeatChip Build(UiKit kit, Transform parent, int seat, Color color)
        {
            SeatChip chip = new SeatChip();
            chip.Seat = seat;
            chip.color = color;
            string label = seat == 0 ? "none" : "P" + seat;
            chip.Root = new GameObject("T5 Chip " + label);
            chip.Root.transform.SetParent(parent, false);
            chip.body = new GameObject("Body").transform;
            chip.body.SetParent(chip.Root.transform, false);
            chip.ring = kit.MakeQuad(chip.body, "Ring", kit.Lines, Color.clear, kit.Disc);
            chip.ring.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            chip.ring.transform.localScale = Vector3.one * SizeCm * 1.25f;
            chip.disc = kit.MakeQuad(chip.body, "Disc", kit.Lines, color, kit.Disc);
            chip.disc.transform.localScale = Vector3.one * SizeCm;
            // Dark letters on a light chip, white ones on a dark chip.
            TextMesh text = kit.MakeText(chip.body, "Label", (color.r + color.g + color.b) / 3f > 0.5f
                ? Color.black : Color.white, 1.1f, TextAnchor.MiddleCenter);
            text.text = label;
            text.transform.localPosition = new Vector3(0f, 0f, -0.05f);
            chip.Show(false, false);
            return chip;
        }

        // Held: bigger with a white ring; hovered: a little bigger with a ring in
        // the chip's colour.
        internal void Show(bool held, bool hovered)
        {
            body.localScale = Vector3.one * (held ? 1.35f : hovered ? 1.15f : 1f);
            Color light = Color.Lerp(color, Color.white, 0.35f);
            UiKit.SetColor(disc, held || hovered ? light : color);
            UiKit.SetColor(ring, held ? Color.white : hovered ? light : new Color(0f, 0f, 0f, 0.4f));
        }
    }
}
