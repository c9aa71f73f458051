/*
 * Shows a modal dialog for editing a copy of the application settings and, on save, exposes the
 * edited copy through Result. The constructor clones the incoming settings and fills three cards
 * (program, voice, excluded topics) with controls seeded from that clone. Save clones it again,
 * copies each control's state onto the new object, sets Result and closes with DialogResult.OK.
 * Cancel closes with DialogResult.Cancel and leaves Result unset, so a caller should read Result
 * only after an OK result.
 */
using System;
using System.Windows.Forms;

namespace RenvaTo
{
    internal sealed class SettingsForm : TrayForm
    {
        /// <summary>
        /// Snapshot that seeds every control; Save starts from another clone of it, so properties
        /// with no control on this form keep their incoming values.
        /// </summary>
        private readonly AppSettings original;
        private readonly CheckBox autostart;
        private readonly CheckBox notifications;
        private readonly CheckBox quiet;
        private readonly CheckBox exOffice;
        private readonly CheckBox exSchool;
        private readonly CheckBox exInternet;
        private readonly CheckBox exRel;
        private readonly CheckBox exFamily;
        private readonly CheckBox exAlcohol;
        private readonly CheckBox exReligion;
        private readonly CheckBox exPolitics;
        private readonly NumericUpDown quietFrom;
        private readonly NumericUpDown quietTo;
        private readonly NumericUpDown volume;
        private readonly NumericUpDown buffer;
        private readonly RadioButton neural;
        private readonly RadioButton sapi;
        private readonly RadioButton female;
        private readonly RadioButton male;
        /// <summary>
        /// Stays null unless Save runs, which includes Cancel and closing the window.
        /// </summary>
        public AppSettings Result { get; private set; }

        public SettingsForm(AppSettings s)
        {
            original = s.Clone();
            Text = "Ustawienia ALDELIN Dowcipy";
            ClientSize = new System.Drawing.Size(620, 650);
            Controls.Add(ModernUi.Title("Ustawienia", 20, 18, 16));
            Controls.Add(ModernUi.Hint("Najważniejsze opcje w jednym miejscu", 22, 51));
            var generalCard = ModernUi.Card(20, 82, 580, 145);
            generalCard.Controls.Add(ModernUi.Title("Program", 14, 10, 10.5f));
            autostart = C("Uruchamiaj z Windowsem", 16, 44, original.Autostart);
            notifications = C("Powiadomienie po dowcipie", 290, 44, original.NotificationsEnabled);
            quiet = C("Godziny ciszy", 16, 84, original.QuietEnabled);
            // Both hours are limited to 0–23, but nothing requires From to be below To, so a range
            // like 22 to 6 is accepted as entered.
            quietFrom = N(160, 80, original.QuietFromHour, 0, 23);
            quietTo = N(275, 80, original.QuietToHour, 0, 23);
            generalCard.Controls.Add(new Label { Text = "od", AutoSize = true, Location = new System.Drawing.Point(136, 84), ForeColor = ModernUi.Muted });
            generalCard.Controls.Add(new Label { Text = "do", AutoSize = true, Location = new System.Drawing.Point(252, 84), ForeColor = ModernUi.Muted });
            generalCard.Controls.AddRange(new Control[] { autostart, notifications, quiet, quietFrom, quietTo }); Controls.Add(generalCard);

            var voiceCard = ModernUi.Card(20, 239, 580, 185);
            voiceCard.Controls.Add(ModernUi.Title("Głos", 14, 10, 10.5f));
            // Any engine value other than "sapi" selects the online option; because Save writes
            // back only "sapi" or "edge", an unrecognised value is saved as "edge".
            neural = new RadioButton { Text = "Naturalny głos online", AutoSize = true, Location = new System.Drawing.Point(16, 44), Checked = original.SpeechEngine != "sapi", ForeColor = ModernUi.Text };
            sapi = new RadioButton { Text = "Głos systemowy offline", AutoSize = true, Location = new System.Drawing.Point(280, 44), Checked = original.SpeechEngine == "sapi", ForeColor = ModernUi.Text };
            // The voice choice is a substring test: any voice name containing "Marek" selects male
            // and every other name selects female, and Save replaces it with one of two fixed
            // voice names.
            female = new RadioButton { Text = "Głos kobiecy", AutoSize = true, Location = new System.Drawing.Point(6, 9), Checked = !original.SpeechVoice.Contains("Marek"), ForeColor = ModernUi.Text };
            male = new RadioButton { Text = "Głos męski", AutoSize = true, Location = new System.Drawing.Point(160, 9), Checked = original.SpeechVoice.Contains("Marek"), ForeColor = ModernUi.Text };
            // The voice pair sits in its own panel, so choosing a voice does not uncheck the engine.
            var gender = new Panel { Location = new System.Drawing.Point(10, 73), Size = new System.Drawing.Size(320, 38), BackColor = ModernUi.Surface };
            gender.Controls.AddRange(new Control[] { female, male });
            voiceCard.Controls.AddRange(new Control[] { neural, sapi, gender });
            voiceCard.Controls.Add(new Label { Text = "Głośność", AutoSize = true, Location = new System.Drawing.Point(16, 128), ForeColor = ModernUi.Muted });
            volume = N(95, 124, original.SpeechVolume, 0, 100); voiceCard.Controls.Add(volume);
            voiceCard.Controls.Add(new Label { Text = "Bufor głosu", AutoSize = true, Location = new System.Drawing.Point(250, 128), ForeColor = ModernUi.Muted });
            // The buffer range is 2–5, so a stored value of 7 is shown as 5 and becomes 5 once
            // saved.
            buffer = N(338, 124, original.SpeechBufferSize, 2, 5); voiceCard.Controls.Add(buffer);
            Controls.Add(voiceCard);

            var exclusions = ModernUi.Card(20, 436, 580, 135);
            exclusions.Controls.Add(ModernUi.Title("Nie pokazuj tematów", 14, 10, 10.5f));
            // A checked chip means the topic is excluded, and each chip maps one-to-one onto an
            // Exclude property in Save.
            exOffice = ModernUi.Chip("Biuro", 16, 46, 92, original.ExcludeOffice);
            exSchool = ModernUi.Chip("Szkoła", 116, 46, 92, original.ExcludeSchool);
            exInternet = ModernUi.Chip("Internet / gry", 216, 46, 120, original.ExcludeInternetGames);
            exRel = ModernUi.Chip("Relacje", 344, 46, 92, original.ExcludeRelationships);
            exFamily = ModernUi.Chip("Rodzina", 444, 46, 92, original.ExcludeFamily);
            exAlcohol = ModernUi.Chip("Alkohol", 16, 84, 92, original.ExcludeAlcohol);
            exReligion = ModernUi.Chip("Religia", 116, 84, 92, original.ExcludeReligion);
            exPolitics = ModernUi.Chip("Polityka", 216, 84, 92, original.ExcludePolitics);
            exclusions.Controls.AddRange(new Control[] { exOffice, exSchool, exInternet, exRel, exFamily, exAlcohol, exReligion, exPolitics });
            Controls.Add(exclusions);

            var cancel = ModernUi.Secondary("Anuluj", 394, 592, 96, 38);
            // Closing here skips Save, so Result keeps its null value.
            cancel.Click += (a, b) => { DialogResult = DialogResult.Cancel; Close(); };
            var save = ModernUi.Primary("Zapisz", 500, 592, 100, 38);
            save.Click += Save;
            Controls.AddRange(new Control[] { cancel, save });
        }

        /// <summary>
        /// Builds the result from a fresh clone rather than mutating original, so a second Save
        /// would still start from the incoming values.
        /// </summary>
        private void Save(object sender, EventArgs e)
        {
            var s = original.Clone();
            s.Autostart = autostart.Checked; s.NotificationsEnabled = notifications.Checked; s.QuietEnabled = quiet.Checked;
            s.QuietFromHour = (int)quietFrom.Value; s.QuietToHour = (int)quietTo.Value;
            // An unchecked sapi button means neural was chosen, because the two buttons share the
            // card as their container and only one can be checked.
            s.SpeechEngine = sapi.Checked ? "sapi" : "edge";
            s.SpeechVoice = male.Checked ? "pl-PL-MarekNeural" : "pl-PL-ZofiaNeural";
            s.SpeechVolume = (int)volume.Value; s.SpeechBufferSize = (int)buffer.Value;
            s.ExcludeOffice = exOffice.Checked; s.ExcludeSchool = exSchool.Checked;
            s.ExcludeInternetGames = exInternet.Checked; s.ExcludeRelationships = exRel.Checked;
            s.ExcludeFamily = exFamily.Checked; s.ExcludeAlcohol = exAlcohol.Checked;
            s.ExcludeReligion = exReligion.Checked; s.ExcludePolitics = exPolitics.Checked;
            // Result is assigned before DialogResult so it is already set when ShowDialog returns
            // to the caller.
            Result = s; DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Creates an auto-sized checkbox in the form's text colour; the caller adds it to a card.
        /// </summary>
        private CheckBox C(string text, int x, int y, bool value) => new CheckBox { Text = text, AutoSize = true, Location = new System.Drawing.Point(x, y), Checked = value, ForeColor = ModernUi.Text };
        /// <summary>
        /// The value is clamped into [min, max] because NumericUpDown rejects a Value outside its
        /// range, and Minimum and Maximum are set first in the initializer for the same reason; for
        /// example, a stored hour of 30 shows as 23 and -1 shows as 0.
        /// </summary>
        private NumericUpDown N(int x, int y, int value, int min, int max) => new NumericUpDown { Location = new System.Drawing.Point(x, y), Width = 70, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), BorderStyle = BorderStyle.FixedSingle };
    }
}
