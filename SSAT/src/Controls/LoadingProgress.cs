/*
 * Shows an animated "Loading" label. A timer cycles the label through texts ending in zero to
 * three dots; Start shows the control and runs the timer, and Finish stops the timer, resets the
 * cycle and hides the control.
 */
using System;
using System.Windows.Forms;
using SSAT.Utils;

namespace SSAT.Controls
{
    public partial class LoadingProgress : UserControl
    {
        private const String LoadingProgressIndicatorChar = ".";
        private const Int32 MaxIndicatorCharacters = 4;

        private Int32 _counter;
        private String[] _loadingTexts;

        public LoadingProgress()
        {
            InitializeComponent();
            CreateLoadingIndicatorTexts();
        }

        private void CreateLoadingIndicatorTexts()
        {
            // Builds MaxIndicatorCharacters texts where entry i has i dots, so with 4 the entries
            // end in none, one, two and three dots.
            _loadingTexts = new String[MaxIndicatorCharacters];

            for (var i = 0; i < _loadingTexts.Length; i++)
            {
                String dots = String.Empty;

                for (var j = 0; j < i; j++)
                {
                    dots += LoadingProgressIndicatorChar;
                }

                _loadingTexts[i] = Resources.Loading + dots;
            }
        }

        private void tmrLoading_Tick(object sender, EventArgs e)
        {
            _counter++;

            // The counter is incremented before indexing, so the first tick after Start shows one
            // dot, and counter 4 wraps back to no dots.
            lblLoading.Text = _loadingTexts[_counter % MaxIndicatorCharacters];
        }

        public void Start()
        {
            UIHelper.InvokeSafely(this, Enable);
        }

        private void Enable()
        {
            tmrLoading.Enabled = true;

            Visible = true;
        }

        public void Finish()
        {
            UIHelper.InvokeSafely(this, Disable);
        }

        private void Disable()
        {
            tmrLoading.Enabled = false;
            _counter = 0;

            Visible = false;
        }
    }
}
