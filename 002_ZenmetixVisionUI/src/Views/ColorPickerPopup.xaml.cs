/*
 * A modal popup lets the user pick a background color by tapping swatches and pick one of three
 * font colors, and it shows both on a preview border and label. The constructor normalizes the
 * starting colors and falls back to defaults, and every tap passes through NormalizeHex before it
 * changes state. Callers show the popup and await WaitForResultAsync, which completes true on
 * confirm and false on cancel or a background click. They then read SelectedHex and
 * SelectedFontColorHex.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Mopups.Pages;
using Mopups.Services;
using Zenmetix.Vision.Model.Helpers;
using System;
using System.Threading.Tasks;

namespace Zenmetix.Vision.UI.Views
{
    public partial class ColorPickerPopup : PopupPage
    {
        private const string DefaultBackgroundHex = "#FF67C6C0";
        private const string DefaultFontColorHex = "#FFFFFF";
        private const string SelectedStrokeHex = "#CCCCCC";

        public string SelectedHex { get; private set; }

        public string SelectedFontColorHex { get; private set; }

        public bool Canceled { get; private set; }

        /// <summary>
        /// Only the first TrySetResult takes effect, so a background click followed by a close
        /// still reports a single result.
        /// </summary>
        private readonly TaskCompletionSource<bool> _completion = new TaskCompletionSource<bool>();

        public ColorPickerPopup(string initialHex, string? initialFontColorHex = null)
        {
            InitializeComponent();
            SelectedHex = NormalizeHex(initialHex) ?? DefaultBackgroundHex;
            SelectedFontColorHex = NormalizeHex(initialFontColorHex) ?? DefaultFontColorHex;
            UpdateFontColorIndicator();
            UpdatePreview(SelectedHex);
        }

        public Task<bool> WaitForResultAsync()
        {
            return _completion.Task;
        }

        private void OnSwatchTapped(object sender, TappedEventArgs e)
        {
            // The parameter comes from the tap gesture's command parameter, and anything that is
            // not a non-blank string is ignored.
            if (e.Parameter is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                UpdatePreview(hex);
            }
        }

        private void OnFontColorTapped(object sender, TappedEventArgs e)
        {
            if (e.Parameter is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                SelectedFontColorHex = NormalizeHex(hex) ?? DefaultFontColorHex;
                UpdateFontColorIndicator();
                // The current background is repainted so that the sample label picks up the new
                // font color.
                UpdatePreview(SelectedHex);
            }
        }

        private void UpdateFontColorIndicator()
        {
            // Upper-casing matches the normalized form. An eight-digit value such as "#FFFFFFFF"
            // matches none of the three options, and all borders stay unhighlighted.
            string current = SelectedFontColorHex.ToUpperInvariant();

            FontWhiteBorder.Stroke = current == "#FFFFFF" ? Colors.DodgerBlue : Color.FromArgb(SelectedStrokeHex);
            FontWhiteBorder.StrokeThickness = current == "#FFFFFF" ? 3 : 1;

            FontGrayBorder.Stroke = current == "#888888" ? Colors.DodgerBlue : Color.FromArgb(SelectedStrokeHex);
            FontGrayBorder.StrokeThickness = current == "#888888" ? 3 : 1;

            FontBlackBorder.Stroke = current == "#000000" ? Colors.DodgerBlue : Color.FromArgb(SelectedStrokeHex);
            FontBlackBorder.StrokeThickness = current == "#000000" ? 3 : 1;
        }

        private async void OnCancel(object sender, EventArgs e)
        {
            Canceled = true;
            await ClosePopupAsync(false);
        }

        private async void OnConfirm(object sender, EventArgs e)
        {
            Canceled = false;
            await ClosePopupAsync(true);
        }

        /// <summary>
        /// The finally block completes the task even if PopAsync throws, so an awaiting caller is
        /// not left waiting.
        /// </summary>
        private async Task ClosePopupAsync(bool confirmed)
        {
            try
            {
                await MopupService.Instance.PopAsync(true);
            }
            finally
            {
                _completion.TrySetResult(confirmed);
            }
        }

        private void UpdatePreview(string hex)
        {
            string? normalized = NormalizeHex(hex);
            if (normalized == null)
                return;

            Color? background = ColorPaletteHelper.TryParseHex(normalized);
            // An unparsable color returns early, which leaves the previous preview and SelectedHex
            // unchanged.
            if (background is null)
                return;

            // If the font color fails to parse, white is used instead.
            Color fontColor = ColorPaletteHelper.TryParseHex(SelectedFontColorHex) ?? Colors.White;

            PreviewBorder.BackgroundColor = background;
            // SelectedHex is set only after a successful parse, so it always names the color the
            // preview shows.
            SelectedHex = normalized;
            PreviewSampleLabel.TextColor = fontColor;
        }

        private static string? NormalizeHex(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return null;

            // For example, " #67c6c0 " becomes "67c6c0" and then "#67C6C0". TrimStart strips every
            // leading '#', so "##123456" is accepted too.
            string digits = input.Trim().TrimStart('#');
            if (digits.Length != 6 && digits.Length != 8)
                return null;

            foreach (char c in digits)
            {
                bool isHex = (c >= '0' && c <= '9')
                             || (c >= 'a' && c <= 'f')
                             || (c >= 'A' && c <= 'F');
                if (!isHex)
                    return null;
            }

            return "#" + digits.ToUpperInvariant();
        }

        protected override bool OnBackgroundClicked()
        {
            // A background dismissal reports false but leaves Canceled as it was.
            _completion.TrySetResult(false);
            return base.OnBackgroundClicked();
        }
    }
}
