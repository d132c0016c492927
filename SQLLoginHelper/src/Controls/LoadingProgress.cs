/*
 * Animates a loading label: each timer tick advances a counter and shows one of four prebuilt
 * texts, the resource loading text followed by zero to three dots. Start turns the timer on and
 * shows the control, and Finish stops it, resets the counter and hides the control, both through
 * UIHelper.InvokeSafely.
 */
using System;
using System.Windows.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Controls
{
    public partial class LoadingProgress : UserControl
    {
        #region Private constants

        private const string LoadingProgressIndicatorChar = ".";
        /// <summary>
        /// Sets both the number of prebuilt texts and the modulus in the tick handler, so an index
        /// can never fall outside the array.
        /// </summary>
        private const int MaxIndicatorCharacters = 4;

        #endregion

        #region Private fields

        /// <summary>
        /// Only the tick handler and Disable touch it, and Disable sets it back to 0.
        /// </summary>
        private int _counter;
        private string[] _loadingTexts;

        #endregion

        #region Constructors

        public LoadingProgress()
        {
            InitializeComponent();
            CreateLoadingIndicatorTexts();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds the texts once in the constructor, so a tick only indexes the array.
        /// </summary>
        private void CreateLoadingIndicatorTexts()
        {
            // Slot i holds the loading text followed by i dots, so 4 slots give 0 to 3 dots.
            _loadingTexts = new string[MaxIndicatorCharacters];
            for (int i = 0; i < _loadingTexts.Length; ++i)
            {
                string indicatorChars = string.Empty;
                for (int j = 0; j < i; ++j)
                    indicatorChars += LoadingProgressIndicatorChar;

                _loadingTexts[i] = Resources.Loading + indicatorChars;
            }
        }

        private void tmrLoading_Tick(object sender, EventArgs e)
        {
            _counter++;
            // The counter is advanced before indexing, so ticks 1..5 show 1, 2, 3, 0, 1 dots.
            lblLoading.Text = _loadingTexts[_counter % MaxIndicatorCharacters];
        }

        #endregion

        #region Public methods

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
            // Reset so every Start cycles from the same point.
            _counter = 0;
            Visible = false;
        }

        #endregion
    }
}
