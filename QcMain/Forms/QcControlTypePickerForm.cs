/*
 * Builds and runs a modal dialog where the user picks one control kind from cards listed for a
 * given form. The constructor turns the wizard type into a form id and a display title, builds the
 * header, card area and footer, and then fills the cards from QcControlTypeCatalog for that form
 * id. Every card click goes through SelectCard, which stores the card's kind and highlights only
 * that card. Callers read SelectedKind once the dialog has closed with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QcMain.Controls;
using QcMain.Models;
using QcMain.Services;
using QcMain.Theme;

namespace QcMain.Forms
{
    /// <summary>کارت‌های انتخاب نوع کنترل.</summary>
    public class QcControlTypePickerForm : Form
    {
        #region Fields

        private readonly string _formId;
        private readonly string _titleFa;
        private FlowLayoutPanel _cardsHost;
        /// <summary>
        /// Stays at the enum's default value if the catalog returns no cards, because SelectCard is
        /// then never called.
        /// </summary>
        private QcControlKind _selected;

        #endregion Fields

        #region Properties

        public QcControlKind SelectedKind => _selected;

        #endregion Properties

        #region Constructors

        public QcControlTypePickerForm(string wizardType)
        {
            // Both fields must be set before BuildUi runs, because BuildCategoryChip measures and
            // draws _titleFa.
            _formId = QcFormMetadata.ToFormId(wizardType);
            _titleFa = QcFormMetadata.ToPersianName(_formId);

            Text = "انتخاب کنترل";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(640, 444);
            Font = FigmaWindowsTheme.Font(9.5f, FontStyle.Regular);
            BackColor = FigmaWindowsTheme.Paper;
            Padding = new Padding(0);
            DoubleBuffered = true;

            // BuildUi must run first, since LoadCards adds the cards to _cardsHost, which BuildUi
            // creates.
            BuildUi();
            LoadCards();
        }

        #endregion Constructors

        #region Methods

        private void BuildUi()
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 84,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No
            };

            header.Paint += (_, e) =>
            {
                using (var p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
            };

            var chip = BuildCategoryChip();

            var titles = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(12, 0, 0, 0),
                RightToLeft = RightToLeft.No
            };

            var hTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                Text = "انتخاب کنترل",
                Font = FigmaWindowsTheme.Font(15f, FontStyle.Bold),
                ForeColor = FigmaWindowsTheme.TextPrimary,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(hTitle);
            // Set again after the helper call so the title ends up with TextPrimary, whatever
            // colour ApplyRtlLabel assigned.
            hTitle.ForeColor = FigmaWindowsTheme.TextPrimary;

            var hSub = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                Text = "نوع کنترل مورد نظر را انتخاب کنید",
                Font = FigmaWindowsTheme.Font(9f, FontStyle.Regular),
                ForeColor = FigmaWindowsTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyRtlLabel(hSub);

            // WinForms docks the last-added control first, so hTitle takes the top edge and hSub
            // sits just below it.
            titles.Controls.Add(hSub);
            titles.Controls.Add(hTitle);
            var chipWrap = new Panel
            {
                Dock = DockStyle.Left,
                Width = chip.Width,
                BackColor = Color.Transparent,
                RightToLeft = RightToLeft.No
            };
            // Centres the chip vertically whenever the wrapper resizes. For example, the 84 px
            // header minus 16 px top and bottom padding leaves 52 px, so a 38 px chip lands at y =
            // (52 - 38) / 2 = 7. Math.Max keeps y at 0 when the wrapper is shorter than the chip.
            chipWrap.Resize += (_, __) => chip.Location = new Point(0, Math.Max(0, (chipWrap.Height - chip.Height) / 2));
            chipWrap.Controls.Add(chip);
            header.Padding = new Padding(24, 16, 24, 16);
            header.Controls.Add(titles);
            header.Controls.Add(chipWrap);

            // Cards are placed starting from the right edge and wrap onto new rows. AutoScroll
            // adds a scrollbar when they overflow the area between header and footer.
            _cardsHost = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Padding = new Padding(16),
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No
            };

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 76,
                BackColor = FigmaWindowsTheme.Paper,
                RightToLeft = RightToLeft.No,
                Padding = new Padding(24, 16, 24, 16)
            };

            footer.Paint += (_, e) =>
            {
                using (var p = new Pen(FigmaWindowsTheme.Border))
                    e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
            };

            var btnCancel = new FigmaRoundedButton
            {
                Text = "انصراف",
                Width = 88,
                Height = 44,
                Dock = DockStyle.Left,
                CornerRadius = 12,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyGhostButton(btnCancel);
            btnCancel.Font = FigmaWindowsTheme.Font(11f, FontStyle.Regular);
            btnCancel.Height = 44;
            btnCancel.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            var btnOk = new FigmaRoundedButton
            {
                Text = "ادامه",
                Width = 96,
                Height = 44,
                Dock = DockStyle.Right,
                CornerRadius = 12,
                RightToLeft = RightToLeft.Yes
            };
            FigmaWindowsTheme.ApplyPrimaryButton(btnOk);
            btnOk.Font = FigmaWindowsTheme.Font(11f, FontStyle.Bold);
            btnOk.Height = 44;
            btnOk.Click += (_, __) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            footer.Controls.Add(btnOk);
            footer.Controls.Add(btnCancel);

            // Enter triggers the OK button and Escape triggers the cancel button, so both keys go
            // through the same handlers as the clicks.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // Added in this order so that, by the last-added-docks-first rule, header and footer
            // claim their edges before _cardsHost fills the space left between them.
            Controls.Add(_cardsHost);
            Controls.Add(footer);
            Controls.Add(header);
        }

        private Control BuildCategoryChip()
        {
            var f = FigmaWindowsTheme.Font(10f, FontStyle.Regular);
            var sz = TextRenderer.MeasureText(_titleFa, f);
            // Gives the chip 28 px of total horizontal margin around the measured title. For
            // example, a 60 px wide title makes an 88 px chip.
            var w = sz.Width + 28;
            var host = new Panel { Width = w, Height = 38, BackColor = Color.Transparent, RightToLeft = RightToLeft.No };
            host.Paint += (_, e) =>
            {
                FigmaWindowsTheme.FillParent(e.Graphics, host);
                // Half the 38 px height gives a radius of 19, which makes fully rounded ends. The
                // minimum of 8 keeps some rounding if the height shrinks.
                var r = Math.Max(8, host.Height / 2);
                FigmaWindowsTheme.PaintRoundedFill(e.Graphics, host.ClientRectangle, FigmaWindowsTheme.Paper, r,
                    FigmaWindowsTheme.Border);
                TextRenderer.DrawText(e.Graphics, _titleFa, f, host.ClientRectangle, FigmaWindowsTheme.TextSecondary,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.RightToLeft);
            };
            FigmaWindowsTheme.EnableDoubleBuffer(host);
            return host;
        }

        private void LoadCards()
        {
            // Removes any existing cards so that calling this again does not add duplicates.
            _cardsHost.Controls.Clear();
            FigmaControlTypeCard firstCard = null;
            FigmaControlTypeCard preferred = null;

            // In one pass, records the first card overall and the first card whose item is marked
            // IsRecommended.
            foreach (var item in QcControlTypeCatalog.GetForForm(_formId))
            {
                var card = new FigmaControlTypeCard(item);
                // The handler casts the sender back to the card, so CardClick must be raised with
                // the card itself as sender.
                card.CardClick += (s, _) => SelectCard((FigmaControlTypeCard)s);
                _cardsHost.Controls.Add(card);
                if (firstCard == null)
                    firstCard = card;
                if (item.IsRecommended && preferred == null)
                    preferred = card;
            }

            // Preselects the first recommended card, or else the first card. With an empty catalog
            // nothing is selected and SelectedKind keeps its default.
            if (preferred != null)
                SelectCard(preferred);
            else if (firstCard != null)
                SelectCard(firstCard);
        }

        private void SelectCard(FigmaControlTypeCard card)
        {
            // Records the kind, then sets Selected on every card in the host. ReferenceEquals
            // makes sure only the given instance is marked, even if several cards share the same
            // kind. Children that are not cards are skipped.
            _selected = card.Item.Kind;
            foreach (Control child in _cardsHost.Controls)
            {
                if (child is FigmaControlTypeCard c)
                    c.Selected = ReferenceEquals(c, card);
            }
        }

        #endregion Methods
    }
}
