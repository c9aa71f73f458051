/*
 * Builds the app's small windows: a borderless rating popup and a short confirmation toast that
 * appear near the tray without taking focus, plus dialogs for program info, reporting a joke,
 * submitting a joke, reading the submission rules and browsing history. The popup and the dialogs
 * hold a TrayAppContext and pass each user action to it (vote, favorite, copy, share, report, add,
 * replay) instead of doing that work themselves. The popup and the toast close themselves on a
 * WinForms timer, and the popup pauses its timer while the pointer is over it. ReportForm and
 * AddJokeForm report their outcome through DialogResult, and ReportForm also exposes the chosen
 * reason and comment as properties.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace RenvaTo
{
    /// <summary>
    /// Popup for one joke: four reaction buttons, three action buttons and a close box, each of
    /// which hands the joke to app and then closes the window.
    /// </summary>
    internal sealed class JokePopupForm : Form
    {
        /// <summary>
        /// The joke every button acts on. Copy and share receive only its text, while vote,
        /// favorite, dislike and report receive the whole item.
        /// </summary>
        private readonly JokeItem joke;
        private readonly TrayAppContext app;
        /// <summary>
        /// Five-second countdown that closes the popup. It is stopped while the pointer is over the
        /// form or any child and restarted from full when the pointer leaves.
        /// </summary>
        private readonly Timer autoClose;
        /// <summary>
        /// Set once a report starts, so that pointer-leave events arriving while the form hides
        /// cannot restart the countdown on a closing form.
        /// </summary>
        private bool closingForReport;
        private readonly Color panelBack = Color.FromArgb(45, 45, 48);
        private readonly Color actionBack = Color.FromArgb(58, 58, 61);
        private readonly Color actionHover = Color.FromArgb(75, 75, 79);

        public JokePopupForm(JokeItem joke, TrayAppContext app)
        {
            this.joke = joke;
            this.app = app;
            Text = "WO Dowcipy";
            // There is no title bar, so the custom "×" button stands in for the system close box.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(286, 150);
            BackColor = panelBack;
            Font = new Font("Segoe UI", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Padding = new Padding(0);

            PictureBox icon = new PictureBox { Image = BrandAssets.AppBitmap(28), Location = new Point(12, 10), Size = new Size(28, 28), SizeMode = PictureBoxSizeMode.Zoom };
            Label title = new Label { Text = "WO Dowcipy", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 9.5F), AutoSize = true, Location = new Point(44, 11) };
            Label ratingText = new Label { Text = "Jak oceniasz ten dowcip?", ForeColor = Color.Gainsboro, Font = new Font("Segoe UI", 9F), AutoSize = true, Location = new Point(44, 34) };
            // Square close button in the top-right corner. Its background is reset to the panel
            // color so it blends in instead of looking like an action button.
            Button close = MakeAction("×", 247, 7, 28, 28, 11F);
            close.BackColor = panelBack;
            close.Click += delegate { Close(); };

            // The four reaction buttons share one row at x = 12, 80, 148 and 216, which is 68 px
            // apart. Each one records its reaction through app and then closes the popup.
            Button fav = MakeReaction("♥", 12, Color.FromArgb(255, 126, 139), Color.FromArgb(105, 43, 53), Color.FromArgb(128, 50, 62));
            fav.Click += delegate { app.AddFavorite(joke); Close(); };
            Button up = MakeReaction("👍", 80, Color.FromArgb(134, 190, 255), Color.FromArgb(35, 83, 132), Color.FromArgb(42, 101, 159));
            up.Click += delegate { app.Vote(joke, 1); Close(); };
            Button down = MakeReaction("👎", 148, Color.FromArgb(255, 188, 102), Color.FromArgb(126, 76, 28), Color.FromArgb(151, 91, 32));
            // Dislike goes through app.Dislike rather than Vote(joke, -1), and its tooltip says
            // the joke will not be shown again.
            down.Click += delegate { app.Dislike(joke); Close(); };
            Button report = MakeReaction("⚑", 216, Color.FromArgb(255, 151, 106), Color.FromArgb(113, 58, 42), Color.FromArgb(137, 69, 48));
            // Report uses a named handler because it must flag and hide the popup before opening
            // the report dialog.
            report.Click += ReportClick;
            Button copy = MakeAction("Kopiuj", 12, 106, 74, 32, 9F);
            copy.Click += delegate { app.CopyJoke(joke.text); Close(); };

            Button share = MakeAction("Udostępnij", 92, 106, 98, 32, 9F);
            // The timer is stopped before sharing, so it cannot fire while the share panel is
            // being opened.
            share.Click += delegate { autoClose.Stop(); app.ShareJoke(joke.text); Close(); };
            Button next = MakeAction("Następny", 196, 106, 78, 32, 9F);
            // Closes first and only then asks app for the next joke, so the old popup is already
            // closing when the next one is played.
            next.Click += delegate { Close(); app.PlayNext(true); };
            // The hover loop below walks this collection, so every control added here gets the
            // pause and resume handlers.
            Controls.AddRange(new Control[] { icon, title, ratingText, close, fav, up, down, copy, share, next, report });

            ToolTip tips = new ToolTip();
            tips.SetToolTip(fav, "Dodaj do ulubionych");
            tips.SetToolTip(up, "Lubię");
            tips.SetToolTip(down, "Nie lubię i nie pokazuj ponownie");
            tips.SetToolTip(copy, "Kopiuj dowcip do schowka");
            tips.SetToolTip(share, "Otwórz panel udostępniania Windows");
            tips.SetToolTip(next, "Neutralnie pomiń i opowiedz następny");
            tips.SetToolTip(report, "Zgłoś problem z dowcipem");
            // Positioning waits for Shown, when the window exists and its size is final.
            Shown += delegate { PositionNearTray(); };
            autoClose = new Timer();
            autoClose.Interval = 5000;
            autoClose.Tick += delegate { autoClose.Stop(); Close(); };
            // Moving from the form onto a child raises the form's MouseLeave and then the child's
            // MouseEnter. Without the child handlers below, the timer would restart while the
            // pointer rests on a button.
            MouseEnter += delegate { autoClose.Stop(); };
            MouseLeave += delegate { RestartAutoClose(); };
            // Only direct children are hooked, and every control here sits directly on the form.
            foreach (Control child in Controls)
            {
                child.MouseEnter += delegate { autoClose.Stop(); };
                child.MouseLeave += delegate { RestartAutoClose(); };
            }
            // The countdown starts right away, so an unattended popup closes 5000 ms after
            // construction unless the pointer is over it.
            autoClose.Start();
        }

        /// <summary>
        /// Shared factory for flat dark buttons with no border, no tab stop, a hand cursor and
        /// lighter backgrounds on hover and press. Callers override the colors as needed.
        /// </summary>
        private Button MakeAction(string text, int x, int y, int w, int h, float fontSize)
        {
            return new Button
            {
                Text = text, Location = new Point(x, y), Size = new Size(w, h), TabStop = false,
                FlatStyle = FlatStyle.Flat, BackColor = actionBack, ForeColor = Color.White,
                Font = new Font("Segoe UI", fontSize), Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = actionHover, MouseDownBackColor = Color.FromArgb(85, 85, 90) }
            };
        }
        /// <summary>
        /// Builds a 40×36 reaction button on the row at y = 60 with its own palette. The pressed
        /// color is derived with ControlPaint.Dark from the hover color, so each pair stays
        /// related.
        /// </summary>
        private Button MakeReaction(string text, int x, Color foreColor, Color backColor, Color hoverColor)
        {
            Button b = MakeAction(text, x, 60, 40, 36, 11F);
            b.Font = new Font("Segoe UI Symbol", 11F, FontStyle.Bold);
            b.ForeColor = foreColor; b.BackColor = backColor;
            b.FlatAppearance.MouseOverBackColor = hoverColor;
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(hoverColor);
            return b;
        }
        /// <summary>
        /// Lets Show() display the popup without taking focus from the window the user is working
        /// in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_TOOLWINDOW keeps the window out of Alt+Tab, and WS_EX_NOACTIVATE stops
                // clicks from activating it, so the buttons work while focus stays elsewhere.
                const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }
        /// <summary>
        /// Stop followed by Start resets the interval, so the full five seconds run again after
        /// each leave. This is skipped once a report is underway or the form is disposed.
        /// </summary>
        private void RestartAutoClose()
        {
            if (!closingForReport && !IsDisposed) { autoClose.Stop(); autoClose.Start(); }
        }
        /// <summary>
        /// Sets the flag, stops the timer and hides the window first, so any leave event raised as
        /// the window disappears is ignored. It then closes and only afterwards opens the report UI
        /// for the joke held in the field.
        /// </summary>
        private void ReportClick(object sender, EventArgs e)
        {
            closingForReport = true;
            autoClose.Stop();
            Hide();
            Close();
            app.ShowReport(joke);
        }
        /// <summary>
        /// Placement near the tray is delegated to TrayWindow, which the confirmation toast also
        /// uses.
        /// </summary>
        private void PositionNearTray() { TrayWindow.PositionNearTray(this); }
        protected override void Dispose(bool disposing)
        {
            // The Timer is a component that is not in Controls, so it is disposed here explicitly.
            if (disposing && autoClose != null) autoClose.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Short status toast that shows a check mark for success or an exclamation mark otherwise
    /// beside one message. It appears near the tray without focus.
    /// </summary>
    internal sealed class SilentConfirmationForm : Form
    {
        private readonly Timer autoClose;

        public SilentConfirmationForm(string message, bool success)
        {
            Text = "WO Dowcipy";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(310, 64);
            BackColor = Color.FromArgb(45, 45, 48);
            Font = new Font("Segoe UI", 9F);

            Label icon = new Label
            {
                Text = success ? "✓" : "!",
                ForeColor = success ? Color.FromArgb(104, 211, 145) : Color.FromArgb(255, 190, 92),
                Font = new Font("Segoe UI Symbol", 18F, FontStyle.Bold),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(12, 10),
                Size = new Size(42, 42)
            };
            // A null message falls back to a default text. Long messages are cut with an ellipsis
            // inside the fixed 236×42 area instead of growing the window.
            Label label = new Label
            {
                Text = message ?? "Gotowe",
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 9.5F),
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(60, 10),
                Size = new Size(236, 42)
            };
            Controls.AddRange(new Control[] { icon, label });

            Shown += delegate { TrayWindow.PositionNearTray(this); };
            autoClose = new Timer();
            autoClose.Interval = 1600;
            autoClose.Tick += delegate { autoClose.Stop(); Close(); };
            // There is no hover handling, so the toast closes 1600 ms after construction even
            // while the pointer is over it.
            autoClose.Start();
        }

        /// <summary>
        /// Uses the same no-activate and tool-window styles as the popup, so the toast never takes
        /// focus or appears in Alt+Tab.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && autoClose != null) autoClose.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Static information dialog on the shared TrayForm base. Only the website link does anything
    /// beyond closing.
    /// </summary>
    internal sealed class AboutForm : TrayForm
    {
        public AboutForm()
        {
            Text = "O programie WO Dowcipy";
            ClientSize = new Size(470, 310);
            TopMost = true;
            PictureBox logo = new PictureBox { Image = BrandAssets.AppBitmap(80), Location = new Point(24, 24), Size = new Size(80, 80), SizeMode = PictureBoxSizeMode.Zoom };
            Controls.Add(logo);
            Controls.Add(ModernUi.Title("WO Dowcipy", 126, 26, 18F));
            // The version text is read from AppInfo.Version once, at construction.
            Controls.Add(new Label { Text = "Wersja " + AppInfo.Version, AutoSize = true, Location = new Point(128, 62), ForeColor = ModernUi.Muted, Font = new Font("Segoe UI", 9.5F) });
            Controls.Add(new Label { Text = "Lekki humor w tle, bez przeszkadzania w pracy.", Location = new Point(128, 84), Size = new Size(310, 38), ForeColor = ModernUi.Text, Font = new Font("Segoe UI", 9.5F) });
            Panel info = ModernUi.Card(24, 130, 422, 118);
            info.Controls.Add(new Label { Text = "Wydawca", AutoSize = true, Location = new Point(14, 13), ForeColor = ModernUi.Muted });
            info.Controls.Add(new Label { Text = "SyleVo", AutoSize = true, Location = new Point(118, 13), ForeColor = ModernUi.Text, Font = new Font("Segoe UI Semibold", 9F) });
            info.Controls.Add(new Label { Text = "Najważniejsze", AutoSize = true, Location = new Point(14, 43), ForeColor = ModernUi.Muted });
            info.Controls.Add(new Label { Text = "Głos, harmonogram i tryb offline\r\nUlubione, oceny i dopasowanie humoru", Location = new Point(118, 41), Size = new Size(286, 38), ForeColor = ModernUi.Text });
            LinkLabel website = new LinkLabel { Text = "humor-app.example", AutoSize = true, Location = new Point(118, 88), LinkColor = ModernUi.Accent, ActiveLinkColor = ModernUi.AccentHover };
            // Opens the site with the shell's default handler. Any failure is caught and shown in
            // a warning box instead of escaping the click event.
            website.LinkClicked += delegate { try { Process.Start("https://humor-app.example/"); } catch { MessageBox.Show("Nie udało się otworzyć strony.", "WO Dowcipy", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            info.Controls.Add(new Label { Text = "Strona", AutoSize = true, Location = new Point(14, 88), ForeColor = ModernUi.Muted });
            info.Controls.Add(website);
            Controls.Add(info);
            Controls.Add(new Label { Text = "© 2026 SyleVo", AutoSize = true, Location = new Point(24, 272), ForeColor = ModernUi.Muted });
            Button okButton = ModernUi.Primary("Zamknij", 326, 260, 120, 34);
            okButton.Click += delegate { Close(); };
            Controls.Add(okButton);
        }
    }

    /// <summary>
    /// Asks why a joke is being reported. On OK the caller reads ReasonCode and CommentText, which
    /// stay null if the dialog is cancelled.
    /// </summary>
    internal sealed class ReportForm : TrayForm
    {
        private readonly RadioButton offensive, wrong, spam, duplicate, other;
        private readonly TextBox comment;
        /// <summary>
        /// Holds one of offensive, wrong_level, spam, duplicate or other, and is set only by Send.
        /// </summary>
        public string ReasonCode { get; private set; }
        public string CommentText { get; private set; }
        public ReportForm()
        {
            Text = "Zgłoś dowcip"; ClientSize = new Size(500, 390); TopMost = true;
            Controls.Add(ModernUi.Title("Zgłoś dowcip", 20, 18, 15F));
            Controls.Add(ModernUi.Hint("Wybierz powód. Opis wpisujesz tylko wtedy, gdy to potrzebne.", 22, 50));
            Panel choices = ModernUi.Card(20, 80, 460, 240);
            choices.Controls.Add(new Label { Text = "Co jest nie tak?", AutoSize=true, Location=new Point(14,10), Font=new Font("Segoe UI Semibold",10F), ForeColor=ModernUi.Text });
            offensive = R("Obrażający, wulgarny albo krzywdzący", 44); wrong = R("Nieodpowiedni dla dziecka / źle oceniony poziom", 76); spam = R("Reklama albo niepotrzebny link", 108); duplicate = R("Duplikat istniejącego dowcipu", 140); other = R("Inny problem", 172);
            // The five radio buttons share one panel, which makes them mutually exclusive. None
            // starts checked, so Send must verify that one was picked.
            choices.Controls.AddRange(new Control[] { offensive, wrong, spam, duplicate, other });
            // The free-text box stays hidden until "other" is chosen and holds at most 255
            // characters.
            comment = new TextBox { Location = new Point(34,202), Size = new Size(400,30), Multiline=true, Visible=false, MaxLength=255 }; ModernUi.Input(comment); choices.Controls.Add(comment);
            // Visibility follows the "other" button both ways, so choosing a different reason
            // hides the box again.
            other.CheckedChanged += delegate { comment.Visible = other.Checked; }; Controls.Add(choices);
            Button cancel = ModernUi.Secondary("Anuluj", 286, 338, 90, 34), send = ModernUi.Primary("Wyślij", 386, 338, 94, 34);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); }; send.Click += Send; Controls.AddRange(new Control[] { cancel, send });
        }
        /// <summary>
        /// Creates a reason radio button at the given vertical offset inside the choices panel. The
        /// entries start at 44 and sit 32 px apart.
        /// </summary>
        private RadioButton R(string text, int y) { return new RadioButton { Text = text, AutoSize=true, Location=new Point(16,y), ForeColor=ModernUi.Text }; }
        private void Send(object sender, EventArgs e)
        {
            // If no reason is selected, warns the user and keeps the dialog open.
            if (!(offensive.Checked || wrong.Checked || spam.Checked || duplicate.Checked || other.Checked)) { MessageBox.Show("Wybierz powód zgłoszenia.", "WO Dowcipy"); return; }
            // The "other" reason requires a description, and text made only of whitespace is
            // rejected.
            if (other.Checked && string.IsNullOrWhiteSpace(comment.Text)) { MessageBox.Show("Krótko opisz problem.", "WO Dowcipy"); return; }
            // Tests the buttons in on-screen order. Since at most one can be checked, the final
            // "other" fallback is reached only when that button is selected.
            ReasonCode = offensive.Checked ? "offensive" : wrong.Checked ? "wrong_level" : spam.Checked ? "spam" : duplicate.Checked ? "duplicate" : "other";
            // The comment is trimmed and stored whatever reason was picked. OK is set before
            // closing, so the caller sees the result.
            CommentText = comment.Text.Trim(); DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// Submission dialog whose Add button is enabled only while the rights box is ticked and the
    /// trimmed text is 12 to 2000 characters long. On click it sends the joke through app and maps
    /// the server's answer to messages.
    /// </summary>
    internal sealed class AddJokeForm : TrayForm
    {
        private readonly TrayAppContext app;
        private readonly TextBox text, nick; private readonly CheckBox rights;
        private readonly Label counter; private readonly Button add;
        public AddJokeForm(TrayAppContext app) {
            this.app = app; Text = "Dodaj dowcip"; ClientSize = new Size(580, 535);
            Controls.Add(ModernUi.Title("Dodaj swój dowcip", 20, 18, 15F));
            Controls.Add(ModernUi.Hint("Dowcip trafi najpierw do moderacji. Poziom i tagi przypisze WO automatycznie.", 22, 50));
            Panel content = ModernUi.Card(20, 80, 540, 225);
            // MaxLength caps input at 2000 characters, which matches the counter and the upper
            // bound in UpdateFormState.
            text = new TextBox { Multiline=true, Location=new Point(14,14), Size=new Size(512,142), MaxLength=2000, ScrollBars=ScrollBars.Vertical };
            ModernUi.Input(text); counter = new Label { Text="0/2000", AutoSize=true, Location=new Point(465,162), ForeColor=ModernUi.Muted }; content.Controls.AddRange(new Control[] { text, counter });
            content.Controls.Add(new Label { Text="Pseudonim (opcjonalnie)", AutoSize=true, Location=new Point(14,184), ForeColor=ModernUi.Muted });
            nick = new TextBox { Location=new Point(165,181), Size=new Size(180,25), MaxLength=80 }; ModernUi.Input(nick); content.Controls.Add(nick);
            content.Controls.Add(new Label { Text="Może zostać pokazany przy dowcipie", AutoSize=true, Location=new Point(355,185), ForeColor=ModernUi.Muted, Font=new Font("Segoe UI",8.3F) });
            Controls.Add(content);
            Panel terms = ModernUi.Card(20, 317, 540, 145);
            rights = new CheckBox { Text="Oświadczam, że jestem autorem dowcipu lub mam prawo go udostępnić,\r\ni udzielam bezpłatnej, niewyłącznej licencji zgodnie z zasadami.", Location=new Point(14,12), Size=new Size(510,45), ForeColor=ModernUi.Text };
            LinkLabel termsLink = new LinkLabel { Text="Zasady dodawania treści", AutoSize=true, Location=new Point(34,65), LinkColor=ModernUi.Accent, ActiveLinkColor=ModernUi.AccentHover };
            // The rules open as a dialog owned by this form, and the using block disposes it once
            // closed.
            termsLink.LinkClicked += delegate { using (JokeTermsForm form = new JokeTermsForm()) { form.ShowDialog(this); } };
            terms.Controls.AddRange(new Control[] { rights, termsLink, new Label{Text="Nie wpisuj danych osobowych, reklam ani linków.", AutoSize=true, Location=new Point(34,94), ForeColor=ModernUi.Muted}, new Label{Text="Zasady: 2026-08-23", AutoSize=true, Location=new Point(405,115), ForeColor=ModernUi.Muted, Font=new Font("Segoe UI",8F)} });
            Controls.Add(terms);
            Button cancel = ModernUi.Secondary("Anuluj", 356, 480, 94, 36); cancel.Click += delegate{DialogResult=DialogResult.Cancel;Close();};
            // The button starts disabled. The TextChanged and CheckedChanged handlers below
            // re-evaluate it on each edit or tick.
            add = ModernUi.Primary("Dodaj", 460, 480, 100, 36); add.Click += AddClick; add.Enabled=false; Controls.AddRange(new Control[]{cancel,add});
            text.TextChanged += delegate { UpdateFormState(); };
            rights.CheckedChanged += delegate { UpdateFormState(); };
        }

        /// <summary>
        /// Recomputes the counter and the button state. The counter shows the raw length, while the
        /// enable check uses the trimmed length: "  why did it? ok  " counts 18 but trims to 14,
        /// which passes the 12-character minimum if rights is ticked.
        /// </summary>
        private void UpdateFormState()
        {
            string trimmed = text.Text.Trim();
            counter.Text = text.Text.Length.ToString(CultureInfo.InvariantCulture) + "/2000";
            add.Enabled = rights.Checked && trimmed.Length >= 12 && trimmed.Length <= 2000;
        }
        private void AddClick(object sender, EventArgs e)
        {
            // Repeats the checks from UpdateFormState, so the handler refuses short or unconfirmed
            // text even if it is invoked while those conditions fail.
            if(text.Text.Trim().Length<12) { MessageBox.Show("Dowcip jest trochę za krótki.","WO Dowcipy"); return; }
            if(!rights.Checked) { MessageBox.Show("Potwierdź, że masz prawo udostępnić ten dowcip.","WO Dowcipy"); return; }
            try
            {
                // The wait cursor and the disabled button last for the whole blocking call, which
                // prevents a second submit while it runs.
                Cursor = Cursors.WaitCursor; add.Enabled=false;
                // Sends the trimmed text and nickname, and an empty nickname is passed as an empty
                // string.
                ApiGenericResponse r=app.AddJoke(text.Text.Trim(), nick.Text.Trim(), true);
                // On success, sets OK and closes. Known error codes get specific messages, and
                // rate, auth, device and version errors are worded by ApiProblemText. Anything
                // else, including a null response, shows a generic failure with the server's
                // message appended when present, and exceptions are logged and shown as a
                // connection failure.
                if(r!=null && r.ok) { MessageBox.Show("Dziękujemy! Dowcip został dodany i trafił do automatycznej moderacji.","WO Dowcipy",MessageBoxButtons.OK,MessageBoxIcon.Information); DialogResult=DialogResult.OK; Close(); }
                else if(r!=null && r.error=="duplicate") MessageBox.Show("Wygląda na to, że taki dowcip jest już w bazie.","WO Dowcipy");
                else if(r!=null && r.error == "rights_confirmation_required") MessageBox.Show("Serwer wymaga potwierdzenia praw do dowcipu.", "WO Dowcipy");
                else if(r!=null && r.error == "terms_update_required") MessageBox.Show("Zasady dodawania treści zostały zmienione. Zainstaluj najnowszą wersję WO Dowcipy.", "WO Dowcipy");
                else if(r!=null && (r.error=="rate_limit" || r.error=="unauthorized" || r.error=="invalid_device" || r.error=="unsupported_version")) MessageBox.Show(TrayAppContext.ApiProblemText(r,"Nie udało się dodać dowcipu."),"WO Dowcipy");
                else MessageBox.Show("Nie udało się dodać dowcipu" + (r != null && !string.IsNullOrEmpty(r.message) ? ": " + r.message : ".") ,"WO Dowcipy");
            }
            catch(Exception ex) { AppLog.Exception("Dodawanie dowcipu", ex); MessageBox.Show("Nie udało się połączyć z serwerem.","WO Dowcipy"); }
            finally
            {
                // Runs on every path. Re-enabling goes through UpdateFormState, so the button
                // reflects the current text and checkbox instead of being forced on, and the
                // IsDisposed check avoids touching a disposed form.
                Cursor = Cursors.Default;
                if (!IsDisposed) UpdateFormState();
            }
        }
    }

    /// <summary>
    /// Read-only dialog showing the fixed text of the submission rules. It is opened from
    /// AddJokeForm.
    /// </summary>
    internal sealed class JokeTermsForm : TrayForm
    {
        public JokeTermsForm()
        {
            Text = "Zasady dodawania treści"; ClientSize = new Size(640, 560);
            Controls.Add(ModernUi.Title("Zasady dodawania treści", 20, 18, 15F)); Controls.Add(ModernUi.Hint("Wersja 2026-08-23", 22, 50));
            // Read-only with URL detection turned off, so addresses in the text stay plain text
            // and nothing in it is clickable.
            RichTextBox terms = new RichTextBox
            {
                Location = new Point(20, 80), Size = new Size(600, 415), ReadOnly = true,
                BorderStyle = BorderStyle.None, BackColor = ModernUi.Surface, ForeColor = ModernUi.Text,
                Font = new Font("Segoe UI", 9.5F), DetectUrls = false,
                Text = "Dodając dowcip do WO Dowcipy:\r\n\r\n" +
                    "1. Oświadczasz, że jesteś jego autorem albo masz prawo go udostępnić i udzielić poniższej licencji. Nie dodawaj treści skopiowanych z książek, płatnych serwisów, występów ani innych źródeł bez zgody uprawnionego.\r\n\r\n" +
                    "2. Udzielasz Janowi Nowakowi, prowadzącemu działalność FHU PRZYKŁAD pod marką SyleVo, bezpłatnej i niewyłącznej licencji na czas nieoznaczony oraz na terytorium całego świata. Licencja obejmuje cyfrowe utrwalanie i zwielokrotnianie dowcipu, przechowywanie go w bazie i pamięci urządzeń, publikowanie, wyświetlanie, udostępnianie przez API oraz odtwarzanie głosem w usługach i aplikacjach WO.\r\n\r\n" +
                    "3. Zezwalasz na niezbędną korektę literówek, interpunkcji, formatowania i skróty redakcyjne, o ile nie zmieniają sensu dowcipu.\r\n\r\n" +
                    "4. Zachowujesz swoje prawa i możesz nadal korzystać z dowcipu oraz udzielać zgody innym osobom. SyleVo może odrzucić, ukryć lub usunąć treść, w szczególności gdy narusza prawo, prawa osób trzecich albo zasady moderacji.\r\n\r\n" +
                    "5. Podany pseudonim jest opcjonalny i może zostać publicznie pokazany przy dowcipie. Nie wpisuj danych osobowych innych osób, reklam ani linków.\r\n\r\n" +
                    "6. Prośbę dotyczącą własnej treści możesz wysłać na adres kontakt@humor-app.example."
            };
            Controls.Add(terms);
            Button close = ModernUi.Primary("Rozumiem", 500, 510, 120, 36);
            close.Click += delegate { Close(); };
            Controls.Add(close);
        }
    }

    /// <summary>
    /// Lists recent history entries, one row each with the time and shortened text, and lets the
    /// user replay the selected entry through app.
    /// </summary>
    internal sealed class HistoryForm : TrayForm
    {
        /// <summary>
        /// items keeps the loaded entries in the same order as the list rows, so a row index is
        /// also an index into items.
        /// </summary>
        private readonly TrayAppContext app; private readonly ListBox list; private readonly List<HistoryEntry> items;
        public HistoryForm(TrayAppContext app) {
            this.app=app; Text="Historia dowcipów"; ClientSize=new Size(650,430); Controls.Add(ModernUi.Title("Historia",20,18,15F)); Controls.Add(ModernUi.Hint("Ostatnie usłyszane dowcipy",22,50));
            // Loads history once, passing 20 to HistoryStore.Load. The list does not refresh while
            // the form is open.
            Panel content=ModernUi.Card(20,80,610,285); items=HistoryStore.Load(20);
            // The time is shown as 24-hour HH:mm and the text is cut to 105 characters. The
            // horizontal scrollbar covers anything wider.
            list=new ListBox{Location=new Point(12,12),Size=new Size(586,260),HorizontalScrollbar=true,BorderStyle=BorderStyle.None,BackColor=ModernUi.Surface,ForeColor=ModernUi.Text}; foreach(HistoryEntry h in items) list.Items.Add(h.Time.ToString("HH:mm") + "  •  " + Short(h.Text,105));
            content.Controls.Add(list); Controls.Add(content);
            Button close=ModernUi.Secondary("Zamknij",402,380,100,34), replay=ModernUi.Primary("Opowiedz ponownie",512,380,118,34);
            // Replay does nothing without a selection, when SelectedIndex is -1, and the form
            // stays open afterwards.
            close.Click += delegate{Close();}; replay.Click += delegate{ if(list.SelectedIndex>=0)app.ReplayHistory(items[list.SelectedIndex]); };
            Controls.AddRange(new Control[]{close,replay});
        }
        /// <summary>
        /// Truncates to n characters including the ellipsis: with n = 105, a 200-character text
        /// becomes its first 104 characters plus "…". Null becomes empty, and text of length n or
        /// less is returned unchanged.
        /// </summary>
        private static string Short(string s,int n){ s=s??""; return s.Length>n?s.Substring(0,n-1)+"…":s; }
    }
}
