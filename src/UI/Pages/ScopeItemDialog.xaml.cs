/*
 * Edits a scope item in a modal window that works on a private copy of the passed-in item, so the
 * caller's object stays as it was. The constructor fills the form from that copy and wires the
 * five numeric boxes to a live cost preview. The preview parses each box onto a second, throwaway
 * copy and shows its material, labor and total amounts. Saving checks every field in turn and
 * stops at the first failure with a message. Only when all checks pass are the values written into
 * the copy and the dialog closed with a true result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using JalroRex.Core.Models;

namespace JalroRex.UI.Pages
{
    /// <summary>
    /// Add / Edit dialog for a single ScopeItem (device or labor row).
    /// The edited copy is exposed via the public <see cref="Item"/> property,
    /// together with the "Add another" toggle.
    /// </summary>
    public partial class ScopeItemDialog : Window
    {
        /// <summary>
        /// Holds the edited copy, not the caller's instance; its values are final only when the
        /// dialog returns true.
        /// </summary>
        public ScopeItem Item { get; private set; }
        /// <summary>
        /// Set by whichever save button was pressed, even if validation then fails; Cancel leaves
        /// it unchanged.
        /// </summary>
        public bool AddAnotherRequested { get; private set; }

        public ScopeItemDialog(ScopeItem item, string title = "Add Device / Labor")
        {
            InitializeComponent();
            // Working on a clone means a cancelled dialog leaves the caller's item untouched.
            Item = Clone(item);
            Title = title;
            HeaderText.Text = title;

            // The combo lists every SystemCategory value, so selecting Item.Category by value
            // finds the matching entry.
            CategoryCombo.ItemsSource = Enum.GetValues(typeof(SystemCategory)).Cast<SystemCategory>();
            CategoryCombo.SelectedItem = Item.Category;
            DescriptionBox.Text = Item.Description;
            // Numbers are written in invariant form, such as 1.5 rather than 1,5, which
            // TryReadDecimal reads back first.
            QtyBox.Text = Item.Quantity.ToString(CultureInfo.InvariantCulture);
            UnitBox.Text = Item.Unit;
            IsMiscBox.IsChecked = Item.IsMiscMaterial;
            MatCostBox.Text = Item.BaseMaterialCost.ToString(CultureInfo.InvariantCulture);
            MarkupBox.Text = Item.MaterialMarkupPercent.ToString(CultureInfo.InvariantCulture);
            LaborTaskBox.Text = Item.LaborTask;
            LaborHoursBox.Text = Item.LaborHours.ToString(CultureInfo.InvariantCulture);
            LaborRateBox.Text = Item.LaborRate.ToString(CultureInfo.InvariantCulture);

            // Description, unit and labor task are not wired, since they do not feed the preview
            // amounts.
            foreach (var box in new[] { QtyBox, MatCostBox, MarkupBox, LaborHoursBox, LaborRateBox })
                box.TextChanged += (_, __) => UpdatePreview();
            // Fills the preview once at start, because no text change has fired yet.
            UpdatePreview();
        }

        /// <summary>
        /// Copies each field by hand, so a ScopeItem field left out here would be lost from both
        /// the dialog result and the preview.
        /// </summary>
        private static ScopeItem Clone(ScopeItem src) => new ScopeItem
        {
            ScopeItemId = src.ScopeItemId,
            RevisionId = src.RevisionId,
            Category = src.Category,
            Description = src.Description,
            Quantity = src.Quantity,
            Unit = src.Unit,
            IsMiscMaterial = src.IsMiscMaterial,
            BaseMaterialCost = src.BaseMaterialCost,
            MaterialMarkupPercent = src.MaterialMarkupPercent,
            LaborTask = src.LaborTask,
            LaborHours = src.LaborHours,
            LaborRate = src.LaborRate,
        };

        private void UpdatePreview()
        {
            // The preview works on a throwaway copy so that typing never changes Item before a
            // successful save.
            var probe = Clone(Item);
            // A box that fails to parse keeps the copy's stored value, so half-typed text such as
            // "-" shows the amount the dialog opened with instead of an error.
            if (TryReadDecimal(QtyBox.Text, out var qty)) probe.Quantity = qty;
            if (TryReadDecimal(MatCostBox.Text, out var mat)) probe.BaseMaterialCost = mat;
            if (TryReadDecimal(MarkupBox.Text, out var mark)) probe.MaterialMarkupPercent = mark;
            if (TryReadDecimal(LaborHoursBox.Text, out var hrs)) probe.LaborHours = hrs;
            if (TryReadDecimal(LaborRateBox.Text, out var rate)) probe.LaborRate = rate;

            MatPreview.Text = probe.MaterialExtended.ToString("C", CultureInfo.CurrentCulture);
            LaborPreview.Text = probe.LaborExtended.ToString("C", CultureInfo.CurrentCulture);
            TotalPreview.Text = probe.ExtendedTotal.ToString("C", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Invariant culture is tried first, so "1.5" always reads as one and a half even where the
        /// comma is the decimal mark; only text the invariant parse rejects falls back to the
        /// current culture. The invariant parse takes no thousands separators, so "1,5" reaches
        /// the current culture; NumberStyles.Any also accepts currency symbols and a leading minus.
        /// </summary>
        private static bool TryReadDecimal(string text, out decimal value) =>
            decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The caller sees false, and Item keeps the values it was given, since nothing is
            // written on cancel.
            DialogResult = false;
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            AddAnotherRequested = false;
            SaveAndClose();
        }

        private void SaveAddAnother_Click(object sender, RoutedEventArgs e)
        {
            AddAnotherRequested = true;
            SaveAndClose();
        }

        private void SaveAndClose()
        {
            // Checks run in this order and return at the first failure, so the user sees one
            // message at a time and Item is not touched.
            if (CategoryCombo.SelectedItem is not SystemCategory cat)
            {
                MessageBox.Show("Please select a Category.", "JALROREX");
                return;
            }
            if (string.IsNullOrWhiteSpace(DescriptionBox.Text))
            {
                MessageBox.Show("Please enter a Description.", "JALROREX");
                return;
            }
            // Quantity must be above zero, while cost, markup, hours and rate may be zero, e.g. a
            // labor-only row with material cost 0.
            if (!TryReadDecimal(QtyBox.Text, out var qty) || qty <= 0)
            {
                MessageBox.Show("Quantity must be a number greater than 0.", "JALROREX");
                return;
            }
            if (!TryReadDecimal(MatCostBox.Text, out var matCost) || matCost < 0)
            {
                MessageBox.Show("Material Base Cost must be a number 0 or greater.", "JALROREX");
                return;
            }
            if (!TryReadDecimal(MarkupBox.Text, out var markup) || markup < 0)
            {
                MessageBox.Show("Material Markup % must be a number 0 or greater.", "JALROREX");
                return;
            }
            if (!TryReadDecimal(LaborHoursBox.Text, out var hours) || hours < 0)
            {
                MessageBox.Show("Labor Hours must be a number 0 or greater.", "JALROREX");
                return;
            }
            if (!TryReadDecimal(LaborRateBox.Text, out var rate) || rate < 0)
            {
                MessageBox.Show("Labor Rate must be a number 0 or greater.", "JALROREX");
                return;
            }

            Item.Category = cat;
            Item.Description = DescriptionBox.Text.Trim();
            Item.Quantity = qty;
            // A blank unit falls back to "ea".
            Item.Unit = string.IsNullOrWhiteSpace(UnitBox.Text) ? "ea" : UnitBox.Text.Trim();
            // IsChecked is a nullable bool, so only true counts; null and false both store false.
            Item.IsMiscMaterial = IsMiscBox.IsChecked == true;
            Item.BaseMaterialCost = matCost;
            Item.MaterialMarkupPercent = markup;
            Item.LaborTask = LaborTaskBox.Text.Trim();
            Item.LaborHours = hours;
            Item.LaborRate = rate;
            // Item is written only after every check passes, so a failed save leaves it exactly as
            // cloned.
            DialogResult = true;
            Close();
        }
    }
}
