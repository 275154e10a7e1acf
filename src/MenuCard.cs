/*
 * Builds and drives a seat's world-space menu card. Build makes the root, backplate, title and
 * hint, AddButton appends rows in top-down order, and Finish lays them out once and hides the
 * card. Each later Layout call re-reads the rows' visibility and labels, restacks the visible
 * rows, tints the hovered one and resizes the backplate to fit. HitTest and Covers cast a ray onto
 * the card's plane and compare the hit, in the root's local centimetres, against the row and
 * backplate rectangles that the last Layout left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TaleSpireTiltFive
{
    // A seat's world-space menu: a backplate with a title, one row per button
    // stacked top-down and a hint line at the bottom. The card lies in its
    // root's local XY plane, in centimetres, hanging down from the root; its
    // front faces the root's -Z.
    internal class MenuCard
    {
        /// <summary>
        /// The card is 16 cm wide in the root's local units; rows span the width minus the padding
        /// on both sides.
        /// </summary>
        const float Width = 16f;
        const float Pad = 0.8f;
        const float TitleHeight = 2.4f;
        const float RowHeight = 2.2f;
        const float RowGap = 0.3f;
        const float HintLine = 1.4f;

        internal GameObject Root;
        /// <summary>
        /// When this is null or returns empty text, the hint line is hidden and takes no space.
        /// </summary>
        internal Func<string> HintText;
        MeshRenderer back;
        TextMesh hint;
        Color cardColor;
        /// <summary>
        /// The list order is the stacking order, so buttons appear in the order they were added.
        /// </summary>
        readonly List<UiButton> rows = new List<UiButton>();

        internal static MenuCard Build(UiKit kit, Transform parent, string name, string title, Color color)
        {
            MenuCard m = new MenuCard();
            m.cardColor = color;
            m.Root = new GameObject(name);
            m.Root.transform.SetParent(parent, false);
            // Layout sets the backplate's position and scale, because its height depends on the
            // visible rows and the hint.
            m.back = kit.MakeQuad(m.Root.transform, "Backplate", kit.Lines, new Color(0.06f, 0.06f, 0.09f, 0.85f));
            TextMesh head = kit.MakeText(m.Root.transform, "Title", color, 1.3f, TextAnchor.UpperCenter);
            head.text = title;
            head.transform.localPosition = new Vector3(0f, -Pad, -0.05f);
            m.hint = kit.MakeText(m.Root.transform, "Hint", new Color(0.8f, 0.8f, 0.8f), 0.9f, TextAnchor.UpperCenter);
            return m;
        }

        internal void AddButton(UiKit kit, Func<string> label, Action onClick, Func<bool> visible = null)
        {
            UiButton b = new UiButton();
            b.Label = label;
            b.OnClick = onClick;
            b.Visible = visible;
            b.Root = new GameObject("Row " + rows.Count);
            b.Root.transform.SetParent(Root.transform, false);
            b.Plate = kit.MakeQuad(b.Root.transform, "Plate", kit.Lines, cardColor);
            b.Plate.transform.localPosition = new Vector3(0f, 0f, -0.02f);
            // 16 - 2 × 0.8 = 14.4 cm wide by 2.2 cm tall.
            b.Plate.transform.localScale = new Vector3(Width - 2f * Pad, RowHeight, 1f);
            b.Text = kit.MakeText(b.Root.transform, "Label", Color.white, 1.1f, TextAnchor.MiddleLeft);
            // The label's left edge sits 0.6 cm inside the plate: -8 + 0.8 + 0.6 = -6.6 cm.
            b.Text.transform.localPosition = new Vector3(-Width / 2f + Pad + 0.6f, 0f, -0.05f);
            rows.Add(b);
        }

        // Every renderer of the card, hidden or not.
        internal Renderer[] Renderers
        {
            get { return Root.GetComponentsInChildren<Renderer>(true); }
        }

        internal void Finish()
        {
            // A button added after this call is not placed until the next Layout.
            Layout(null, cardColor);
            Root.SetActive(false);
        }

        internal void Layout(UiButton hovered, Color color)
        {
            // y runs down from the card's top edge at 0, so the first row's top is at -3.2 cm.
            float y = -Pad - TitleHeight;
            foreach (UiButton b in rows)
            {
                bool show = b.Visible == null || b.Visible();
                b.Root.SetActive(show);
                if (!show)
                {
                    continue;
                }
                // The first row's centre is at -3.2 - 1.1 = -4.3 and the second at -4.3 - 2.5 =
                // -6.8.
                b.Root.transform.localPosition = new Vector3(0f, y - RowHeight / 2f, 0f);
                b.Text.text = b.Label();
                Color plate = b == hovered ? Color.Lerp(color, Color.white, 0.3f) : color * 0.45f;
                // This sets alpha after the tint, replacing the alpha that color * 0.45 would have
                // scaled.
                plate.a = b == hovered ? 0.9f : 0.7f;
                UiKit.SetColor(b.Plate, plate);
                y -= RowHeight + RowGap;
            }

            string text = HintText != null ? HintText() : "";
            hint.gameObject.SetActive(!string.IsNullOrEmpty(text));
            if (!string.IsNullOrEmpty(text))
            {
                hint.text = text;
                hint.transform.localPosition = new Vector3(0f, y - 0.2f, -0.05f);
                // Each hint line adds 1.4 cm, so a two-line hint takes 0.4 + 2.8 = 3.2 cm.
                y -= 0.4f + HintLine * text.Split('\n').Length;
            }

            y -= Pad;
            // The plate is centred at y/2 with height -y, so it spans from 0 down to the final y.
            // With two rows and no hint, y = -9.0, giving a centre of -4.5 and a height of 9.0.
            back.transform.localPosition = new Vector3(0f, y / 2f, 0f);
            back.transform.localScale = new Vector3(Width, -y, 1f);
        }

        // The visible row the ray points at, its rectangle grown by the tolerance
        // (nearest row centre when several); hitPoint is zero when the ray misses
        // the card's plane.
        internal UiButton HitTest(Ray ray, float toleranceCm, out Vector3 hitPoint)
        {
            Vector3 local;
            if (!HitPlane(ray, out hitPoint, out local))
            {
                return null;
            }
            UiButton best = null;
            float bestDy = float.MaxValue;
            foreach (UiButton b in rows)
            {
                // activeSelf reflects the last Layout, so rows it hid cannot be hit.
                if (!b.Root.activeSelf)
                {
                    continue;
                }
                Vector3 c = b.Root.transform.localPosition;
                float dy = Mathf.Abs(local.y - c.y);
                // Once the tolerance exceeds half the 0.3 cm gap, neighbouring rectangles overlap,
                // and the row whose centre is vertically closest wins.
                if (Mathf.Abs(local.x - c.x) <= Width / 2f - Pad + toleranceCm
                    && dy <= RowHeight / 2f + toleranceCm && dy < bestDy)
                {
                    bestDy = dy;
                    best = b;
                }
            }
            return best;
        }

        // Whether the ray crosses the backplate.
        internal bool Covers(Ray ray)
        {
            Vector3 point, local;
            if (!HitPlane(ray, out point, out local))
            {
                return false;
            }
            // This relies on the backplate transform that Layout wrote.
            Vector3 c = back.transform.localPosition;
            Vector3 size = back.transform.localScale;
            return Mathf.Abs(local.x - c.x) <= size.x / 2f && Mathf.Abs(local.y - c.y) <= size.y / 2f;
        }

        bool HitPlane(Ray ray, out Vector3 point, out Vector3 local)
        {
            Transform t = Root.transform;
            float d;
            if (!new Plane(t.forward, t.position).Raycast(ray, out d))
            {
                point = local = Vector3.zero;
                return false;
            }
            point = ray.GetPoint(d);
            // The local point is in the same units as the row and backplate positions, so they can
            // be compared directly.
            local = t.InverseTransformPoint(point);
            return true;
        }
    }
}
