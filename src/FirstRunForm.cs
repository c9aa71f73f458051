/*
 * Runs a one-time setup dialog whose four cards (joke pools, interval, voice, autostart) start
 * from the values in a cloned settings object. The finish button copies every choice back into
 * that object and closes with OK, so callers should read Result only after an OK result. The pool,
 * voice and engine fields that the dialog does not show are also set there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RenvaTo
{
    // One-time guided setup (4 short choices) shown on the very first start.
    internal sealed class FirstRunForm : TrayForm
    {
        /// <summary>
        /// The object the controls are seeded from and that Finish writes into; it comes from Clone
        /// of the constructor argument.
        /// </summary>
        public AppSettings Result { get; private set; }

        private readonly CheckBox universal;
        private readonly CheckBox youth;
        private readonly ComboBox interval;
        private readonly RadioButton female;
        private readonly RadioButton male;
        private readonly CheckBox autostart;

        public FirstRunForm(AppSettings initial)
        {
            // A null argument falls back to a fresh AppSettings, so Result is never null once the
            // form exists.
            Result = (initial ?? new AppSettings()).Clone();
            Text = "Pierwsze uruchomienie — WO Dowcipy";
            ClientSize = new Size(620, 552);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            // Centers the window again once it is actually displayed, on top of the CenterScreen
            // start position.
            Shown += (s, e) => CenterToScreen();

            Controls.Add(ModernUi.Title("Witaj w WO Dowcipy", 24, 20, 20));
            Controls.Add(ModernUi.Hint("Cztery krótkie wybory i program jest gotowy. Wszystko zmienisz później w ustawieniach.",
                26, 58));

            // 1. Pool
            Panel poolCard = ModernUi.Card(24, 96, 572, 92);
            poolCard.Controls.Add(ModernUi.Title("1. Jakie dowcipy chcesz słyszeć?", 16, 12, 10.5f));
            universal = ModernUi.Chip("Uniwersalne", 16, 46, 250, Result.PoolUniversal);
            youth = ModernUi.Chip("Młodzieżowe", 282, 46, 250, Result.PoolYouth);
            poolCard.Controls.AddRange(new Control[] { universal, youth });
            Controls.Add(poolCard);

            // 2. Interval
            Panel intervalCard = ModernUi.Card(24, 204, 572, 92);
            intervalCard.Controls.Add(ModernUi.Title("2. Jak często?", 16, 12, 10.5f));
            intervalCard.Controls.Add(ModernUi.Hint("Opowiedz dowcip mniej więcej co", 16, 52));
            interval = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(229, 47),
                Width = 92, FlatStyle = FlatStyle.Flat };
            // Items are boxed ints, so SelectedItem matching and the later Convert.ToInt32 both
            // work on int values.
            foreach (int v in new[] { 5, 10, 15, 30, 60 }) interval.Items.Add(v);
            // A saved interval outside the presets, such as 7, is added as an extra item;
            // otherwise setting SelectedItem to 7 would find no match and leave the dropdown
            // empty.
            if (!interval.Items.Contains(Result.IntervalMinutes)) interval.Items.Add(Result.IntervalMinutes);
            interval.SelectedItem = Result.IntervalMinutes;
            intervalCard.Controls.Add(interval);
            intervalCard.Controls.Add(ModernUi.Hint("minut", 329, 52));
            Controls.Add(intervalCard);

            // 3. Voice
            Panel voiceCard = ModernUi.Card(24, 312, 572, 92);
            voiceCard.Controls.Add(ModernUi.Title("3. Wybierz głos", 16, 12, 10.5f));
            Panel voices = new Panel { Location = new Point(10, 40), Size = new Size(520, 38),
                BackColor = ModernUi.Surface };
            // The voice is judged only by whether the saved voice string contains "Marek"; exactly
            // one of the two radio buttons starts checked.
            female = new RadioButton { Text = "Głos kobiecy", AutoSize = true, Location = new Point(6, 9),
                ForeColor = ModernUi.Text, Checked = !Result.SpeechVoice.Contains("Marek") };
            male = new RadioButton { Text = "Głos męski", AutoSize = true, Location = new Point(170, 9),
                ForeColor = ModernUi.Text, Checked = Result.SpeechVoice.Contains("Marek") };
            voices.Controls.AddRange(new Control[] { female, male });
            voiceCard.Controls.Add(voices);
            Controls.Add(voiceCard);

            // 4. Autostart
            Panel autoCard = ModernUi.Card(24, 420, 572, 58);
            autostart = ModernUi.Chip("Uruchamiaj z Windowsem (zalecane)", 16, 13, 540, Result.Autostart);
            autoCard.Controls.Add(autostart);
            Controls.Add(autoCard);

            Controls.Add(ModernUi.Hint("Treści dla dorosłych możesz włączyć później.", 26, 510));
            Button finish = ModernUi.Primary("Zacznij korzystać", 420, 496, 176, 40);
            finish.Click += Finish;
            Controls.Add(finish);
            AcceptButton = finish;
        }

        private void Finish(object sender, EventArgs e)
        {
            Result.PoolUniversal = universal.Checked;
            Result.PoolYouth = youth.Checked;
            // The adult pool is switched off here no matter what the initial settings held.
            Result.PoolAdult = false;
            // At least one pool stays enabled: with both boxes unchecked, universal is turned back
            // on.
            if (!Result.PoolUniversal && !Result.PoolYouth) Result.PoolUniversal = true;
            // A null selection keeps the interval from the initial settings.
            if (interval.SelectedItem != null) Result.IntervalMinutes = Convert.ToInt32(interval.SelectedItem);
            Result.Autostart = autostart.Checked;
            Result.SpeechEngine = "edge";
            // Maps the radio choice to one of two fixed voice identifiers, replacing any other
            // saved voice.
            Result.SpeechVoice = male.Checked ? "pl-PL-MarekNeural" : "pl-PL-ZofiaNeural";
            Result.FirstRunCompleted = true;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
