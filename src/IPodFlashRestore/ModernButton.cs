/*
 * A flat, borderless button with white text whose background follows its enabled state.
 * NormalColor shows while enabled, a fixed disabled color shows otherwise, and HoverColor serves
 * for both mouse-over and mouse-down.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IPodFlashRestore
{
    internal sealed class ModernButton : Button
    {
        private readonly Color disabledColor = Color.FromArgb(203, 213, 225);
        private Color normalColor;
        public ModernButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            ForeColor = Color.White;
        }
        public Color NormalColor { get { return normalColor; } set { normalColor = value; BackColor = Enabled ? value : disabledColor; } }
        public Color HoverColor { get { return FlatAppearance.MouseOverBackColor; } set { FlatAppearance.MouseOverBackColor = value; FlatAppearance.MouseDownBackColor = value; } }
        /// <summary>
        /// Reapplies the color on every enable toggle, so a NormalColor set while disabled appears
        /// once the button is enabled.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { BackColor = Enabled ? normalColor : disabledColor; base.OnEnabledChanged(e); }
    }
}
