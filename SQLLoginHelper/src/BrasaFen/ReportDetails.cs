/*
 * Collects report text in a private StringBuilder, adding a line break after each write, and
 * GetContent returns all of it. A new instance starts empty or with a copy of another report's
 * current text.
 */
using System.Text;

namespace SQLLoginHelper.BrasaFen
{
	/// <summary>
	/// This structure give abilities for driver with writting
	/// </summary>
    internal sealed class ReportDetails
	{	
		#region Constructors
		public ReportDetails()
		{
			_content = InitializeContent(string.Empty);
		}

        /// <summary>
        /// Copies the other report's text as it is now, so later writes to either one don't change
        /// the other. A null report throws NullReferenceException.
        /// </summary>
        public ReportDetails(ReportDetails report)
		{
            _content = InitializeContent(report.GetContent()); 
		}
		#endregion

		#region Private methods
		private static StringBuilder InitializeContent(string content)
		{
			return new StringBuilder(content);
		}
		#endregion 

		#region Public methods
		public bool Write(string newString)
		{
			_content.AppendLine(newString);
			return true;
		}

		public bool WriteFormat(string newString, object obj)
		{
			_content.AppendFormat(newString, obj);
			_content.AppendLine();			
			return true;
		}

		/// <summary>
		/// Current Report content
		/// </summary>
		/// <returns>report content</returns>
		public string GetContent()
		{
			return _content.ToString();
		}
		#endregion

		#region Fields
		private StringBuilder _content;
		#endregion
	}
}
