using System.IO;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.BrasaFen
{
	/// <summary>
	/// This structure give abilities for driver to report's saving
	/// </summary>
	internal sealed class Report
	{
		#region Properties
		public bool HasReport
		{
			get { return _hasReport; }
		}

		public ReportDetails GalvefenReport
		{
			get { return _galvefenReport; }
		}

		public ReportDetails MSReport
		{
			get { return _msReport; }
		}
		#endregion

		#region Constructors
		public Report(ReportDetails galvefenReport, ReportDetails msReport)
		{
			_galvefenReport = galvefenReport;
			_msReport = msReport;

			WriteThatProblemNotFoundInCaseOfNull();
		}
		#endregion 

		#region Public methods
		public void Save(Stream stream)
		{
			SaveReportToStream(stream, _galvefenReport);
		}

		public void Save(string file)
		{
			Save(new FileStream(file, FileMode.Create));
		}

		public void SaveMsReport(Stream stream)
		{
			SaveReportToStream(stream, _msReport);
		}

		public void SaveMsReport(string file)
		{
			SaveMsReport(new FileStream(file, FileMode.Create));
		}

		#endregion

		#region Private methods
		private void WriteThatProblemNotFoundInCaseOfNull()
		{
			_hasReport = true;
			// A null galvefen report means nothing was found: HasReport turns false and both saves
			// write the same not-found text, whatever msReport was given.
			if (_galvefenReport == null)
			{
				_hasReport = false;
				_galvefenReport = new ReportDetails();
				_galvefenReport.Write(Resources.NotFoundAnyProblems);
                _msReport = _galvefenReport;
			}
		}

		private static void SaveReportToStream(Stream stream, ReportDetails report)
		{
			Verification.CheckArgumentForNull(stream, "stream");

			// Disposing the writer also closes the passed stream, which is how the FileStream from
			// Save(string) gets closed, even when report is null; the caller's stream can't be
			// reused afterwards.
			using (var writer = new StreamWriter(stream))
			{
				Verification.CheckArgumentForNull(report, "report");
				writer.WriteLine(report.GetContent());
			}
		}
		#endregion

		#region Fields
		private ReportDetails _galvefenReport;
		private ReportDetails _msReport;
		private bool _hasReport;
		#endregion
	}
}
