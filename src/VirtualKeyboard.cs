/*
 * An on-screen keyboard window. The constructor fills the flow panel with one button per character
 * of KeyRows, starting a new line after each row, then adds Backspace, Shift and Space. Each
 * button's Tag holds its unshifted character. Key_Click either toggles shift and relabels the
 * keys, or stores the pressed key in UnModifiedButton and its shifted form in InputData and then
 * raises InputChanged, so handlers read both fields during the event. isshown is true from the
 * form's Load until it is closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace webbrowsertest
{
    public partial class VirtualKeyboard : Form
    {
        /// <summary>
        /// The two tables are parallel: joined end to end, both have the same length, and position
        /// i of ShiftedKeyRows is the shifted form of position i of KeyRows. Shifted depends on
        /// this alignment, so a key added to one row must be added at the same place in the other.
        /// </summary>
        private static readonly string[] KeyRows = { "`1234567890-=", "qwertyuiop[]\\", "asdfghjkl;'", "zxcvbnm,./" };
        private static readonly string[] ShiftedKeyRows = { "~!@#$%^&*()_+", "QWERTYUIOP{}|", "ASDFGHJKL:\"", "ZXCVBNM<>?" };

        private bool shiftPressed;

        public bool isshown;

        public char InputData;

        public char UnModifiedButton;

        public event EventHandler InputChanged;

        public VirtualKeyboard()
        {
            InitializeComponent();

            for (int row = 0; row < KeyRows.Length; row++)
            {
                foreach (char key in KeyRows[row])
                {
                    AddKey(key.ToString(), key);
                }
                // Sets a flow break on the last key added, so the next row starts on a new line;
                // Backspace, Shift and Space share the line after the last row.
                keyPanel.SetFlowBreak(keyPanel.Controls[keyPanel.Controls.Count - 1], true);
            }
            AddKey("Backspace", '\b').Width = 100;
            // Tag '\0' is how Key_Click recognises the Shift key; no other key uses it.
            AddKey("Shift", '\0').Width = 100;
            AddKey("Space", ' ').Width = 300;
        }

        public bool isShiftPressed()
        {
            return shiftPressed;
        }

        private Button AddKey(string text, char key)
        {
            Button button = new Button();
            button.Text = text;
            button.Tag = key;
            button.Size = new Size(40, 40);
            button.TabStop = false;
            button.Click += new EventHandler(Key_Click);
            keyPanel.Controls.Add(button);
            return button;
        }

        private void Key_Click(object sender, EventArgs e)
        {
            char key = (char)((Button)sender).Tag;
            // Shift stays on until it is pressed again. Only single-character labels are
            // relabelled, which skips the three wide keys. Each new label comes from the unchanged
            // Tag, so turning shift off restores the plain characters.
            if (key == '\0')
            {
                shiftPressed = !shiftPressed;
                foreach (Control button in keyPanel.Controls)
                {
                    if (button.Text.Length == 1)
                    {
                        button.Text = Shifted((char)button.Tag).ToString();
                    }
                }
                return;
            }

            UnModifiedButton = key;
            InputData = Shifted(key);
            if (InputChanged != null)
            {
                InputChanged(this, EventArgs.Empty);
            }
        }

        private char Shifted(char key)
        {
            int index = string.Concat(KeyRows).IndexOf(key);
            // Characters not in KeyRows, such as space and backspace, pass through unchanged.
            // Example: with shift on, 'q' is at index 13 of the joined rows, so it gives 'Q'.
            return shiftPressed && index >= 0 ? string.Concat(ShiftedKeyRows)[index] : key;
        }

        private void VirtualKeyboard_Load(object sender, EventArgs e)
        {
            isshown = true;
        }

        private void VirtualKeyboard_FormClosed(object sender, FormClosedEventArgs e)
        {
            isshown = false;
        }
    }
}
