using System;
using UnityEngine;

namespace TaleSpireTiltFive
{
    // One row of a MenuCard: its label and visibility (read at each layout),
    // its action, and the objects that show it.
    internal class UiButton
    {
        internal Func<string> Label;
        internal Action OnClick;
        internal Func<bool> Visible;
        internal GameObject Root;     // centred on the row, card centimetres
        internal MeshRenderer Plate;
        internal TextMesh Text;

        internal void Click()
        {
            OnClick();
        }
    }
}
