/*
 * A borderless popup window, owned by the form passed in, that shows a set of radio-button choices
 * and reports the Name of the picked one through the callback given to the constructor. Callers
 * add buttons one at a time with ButtonsAddOne, which lays all buttons out again in columns inside
 * the panel after each addition. After the last button they call ButtonsRearrangeContainer so the
 * form is sized around the panel. Clicking a checked button, or pressing a key while it is
 * checked, sends its Name to the callback and hides the form; clicking the bare panel only hides
 * it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Hosting
{
    [ComVisible(false)]
    public class PopupForm : Form
    {

        // ************* member vars

        // button settings
        private const int buttonNextColumnOffsetX = 100;
        private const int buttonNextButtonOffsetY = 30;
        /// <summary>
        /// Buttons per column. With the 30-pixel step and a start at y = 2, a full column of 10
        /// ends at y = 302.
        /// </summary>
        private const int buttonColumnCapacity = 10;

        // invisible layout/pane root-element offset (origin of the panel relative to higher-level entities)
        private Point panelOuterPadding = new Point(2, 2);

        // menu buttons
        private const int buttonFirstLocationX = 5;
        private const int buttonFirstLocationY = 2;

        // originating click event object
        private Button buttonThatOpenedThisPopupMenu;

        // store list of buttons
        public List<RadioButton> buttons = new List<RadioButton>();

        // store the list of buttons' tooltips
        private List<ToolTip> toolTips = new List<ToolTip>();

        /// <summary>
        /// Called by SubmitChoiceAndHide with the chosen button's Name, which is the English key
        /// and not the displayed text.
        /// </summary>
        private Action<string> choiceSubmitter;
        private bool capitaliseStrings;

        // menu panel/group
        private IContainer components;
        private Panel containingGroupPanel;




        public PopupForm(Form parentForm, Button menuOriginButton, bool capitaliseStrings, Action<string> choiceSubmitter)
            : base()
        {
            InitializeComponent();

           
            this.Owner = parentForm;
            this.buttonThatOpenedThisPopupMenu = menuOriginButton;
            this.capitaliseStrings = capitaliseStrings;
            this.choiceSubmitter = choiceSubmitter;
        }


        private void ButtonsRearrange()
        {
            try
            {
                int nextColumnOffsetX = buttonFirstLocationX;
                int nextButtonOffsetY = buttonFirstLocationY;

                // We arrange the buttons top-down in columns of up to 10 buttons each
                for (int i = 0; i < this.buttons.Count; ++i)
                {
                    // Every tenth button starts a new column. For example, i = 10 moves x from 5
                    // to 105 and y back to 2, and i = 20 moves x to 205.
                    if (i > 0 && (i % buttonColumnCapacity == 0))
                    {
                        nextColumnOffsetX += buttonNextColumnOffsetX;
                        nextButtonOffsetY = buttonFirstLocationY;
                    }

                    this.buttons[i].Location = new Point(nextColumnOffsetX, nextButtonOffsetY);

                    nextButtonOffsetY += buttonNextButtonOffsetY;
                }

                // The panel height is taken from the offset after the last button placed, which is
                // the bottom of the last column. For example, three buttons give 2 + 3 * 30 = 92.
                this.containingGroupPanel.Size = new Size(this.containingGroupPanel.Size.Width, nextButtonOffsetY);

            }
            catch ( Exception ex ) {
                cLog.Warning( ex.ToString() );
            }

        }


        // this must be called when the last button was added - it finalieses the button layout positioning
        public void ButtonsRearrangeContainer()
        {
            // This depends on ButtonsRearrange having already sized the panel. The form gets 2
            // pixels of padding on every side, so the centered point puts the panel at (2, 2). For
            // example, a 140x92 panel gives a 144x96 form.
            this.Size = new Size(
                this.containingGroupPanel.Width + panelOuterPadding.X * 2,
                this.containingGroupPanel.Height + panelOuterPadding.Y * 2);

            Point centered = new Point(
                (this.Size.Width - this.containingGroupPanel.Size.Width) / 2,
                (this.Size.Height - this.containingGroupPanel.Height) / 2);

            this.containingGroupPanel.Location = centered;
        }

        public void ButtonsAddOne(string englishName, bool translateText, Image image)
        {
            this.ButtonsAddOne(englishName, englishName, translateText, image);
        }

        /// <summary>
        /// englishName becomes the button's Name. ButtonsCheckOne matches on it and the callback
        /// receives it, while englishDisplayText is only what the user sees.
        /// </summary>
        public void ButtonsAddOne(string englishName, string englishDisplayText, bool translateText, Image image)
        {
            try
            {
                RadioButton btn = new RadioButton();

                // visibility, i.e. bg color and dimensions
                btn.ForeColor = Color.WhiteSmoke;
                btn.BackColor = Color.Transparent;
                btn.Font = new Font("Microsoft Sans Serif", 8.5f);

                // image content, type and alignment
                btn.Image = image;
                btn.TextImageRelation = TextImageRelation.TextBeforeImage;
                btn.ImageAlign = ContentAlignment.MiddleRight;

                // (conditional) text content
                btn.Name = translateText ? cGlobals.Capitalize(englishName) : englishName;
                // With translateText set, the displayed text is capitalized and then passed
                // through cLocalization.ExchangeWords; the Name is only capitalized.
                btn.Text = translateText ? cLocalization.ExchangeWords(cGlobals.Capitalize(englishDisplayText)) : englishDisplayText;

                // widths = 140
                btn.Size = new Size(140, buttonNextButtonOffsetY);


                btn.MouseClick += new MouseEventHandler(this.btnRadio_MouseClick);
                btn.KeyDown += new KeyEventHandler(this.btnRadio_KeyDown);

                // Suspending layout lets the add and the repositioning of every button take effect
                // together when layout resumes.
                this.SuspendLayout();

                this.buttons.Add(btn);
                this.containingGroupPanel.Controls.Add(btn);
                
                this.ButtonsRearrange();

                this.ResumeLayout();

                this.PerformLayout();

            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
        }


        public void ButtonsCheckOne(string englishName)
        {
            // The foreach casts each panel control to RadioButton, and the panel's controls come
            // from ButtonsAddOne. Names are compared after ToUpper, so case is ignored. Only the
            // first match is checked.
            foreach (RadioButton btn in this.containingGroupPanel.Controls)
            {
                if (btn.Name.ToUpper() == englishName.ToUpper())
                {
                    btn.Checked = true;
                    break;
                }
            }
        }

        public void ButtonsRemoveAll()
        {
            // The panel is emptied before the buttons are disposed, so it no longer holds the
            // disposed controls.
            this.containingGroupPanel.Controls.Clear();
            foreach (RadioButton btn in this.buttons)
            {
                btn.Dispose();
                btn.Font.Dispose();
            }
            this.buttons.Clear();
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed from non-DEBUG builds.
        /// The tooltip shows the button's Name, and the ToolTip is kept in toolTips.
        /// </summary>
        [Conditional("DEBUG")]
        private void ButtonEnableEnglishToolTip(RadioButton btn)
        {
            try
            {
                ToolTip toolTip = new ToolTip();
                toolTip.SetToolTip(btn, btn.Name);

                this.toolTips.Add(toolTip);

            }
            catch (Exception ex)
            {
                cLog.Warning(ex.ToString());
            }
        }

        // ************* event handlers

        private void btnRadio_MouseClick(object sender, MouseEventArgs e)
        {
            SubmitChoiceAndHide((RadioButton)sender);
        }

        /// <summary>
        /// Every key press reaches this handler, but SubmitChoiceAndHide acts only when the button
        /// is already checked.
        /// </summary>
        private void btnRadio_KeyDown(object sender, KeyEventArgs e)
        {
            SubmitChoiceAndHide((RadioButton)sender);
        }

        private void SubmitChoiceAndHide(RadioButton rb)
        {
            // The Contains check ignores buttons that are no longer in the list, for example after
            // ButtonsRemoveAll has cleared it. The callback runs before the form hides.
            if (rb.Checked && this.buttons.Contains(rb))
            {
                this.choiceSubmitter(rb.Name); 
                this.Hide();
            }
        }

        /// <summary>
        /// Wired to the panel in InitializeComponent, so a click on empty panel space closes the
        /// popup without making a choice.
        /// </summary>
        public void containingGroupPanel_Click(object sender, EventArgs e)
        {
            this.Hide();
        }




        // dispose the dialogue, the controls and all the button elements as well
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();

                // manually dispose the buttons
                this.ButtonsRemoveAll();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// StartPosition is Manual, so the caller must place the form itself.
        /// </summary>
        private void InitializeComponent()
        {
            this.containingGroupPanel = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // containingGroupPanel
            // 
            this.containingGroupPanel.AutoSize = true;
            this.containingGroupPanel.BackColor = System.Drawing.Color.Black;
            this.containingGroupPanel.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F);
            this.containingGroupPanel.Location = new System.Drawing.Point(2, 2);
            this.containingGroupPanel.Name = "containingGroupPanel";
            this.containingGroupPanel.Size = new System.Drawing.Size(106, 177);
            this.containingGroupPanel.TabIndex = 0;
            this.containingGroupPanel.Click += new System.EventHandler(this.containingGroupPanel_Click);
            // 
            // PopupForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.ClientSize = new System.Drawing.Size(116, 181);
            this.ControlBox = false;
            this.Controls.Add(this.containingGroupPanel);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.5F);
            this.ForeColor = System.Drawing.Color.Transparent;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "PopupForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Language";
            this.TransparencyKey = System.Drawing.Color.Transparent;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }

} // namespace Hosting
