using System.IO;

using SSAT.Utils;

namespace SSAT.BrasaFen
{
    /// <summary>
    /// Represent report composed of several report details.
    /// </summary>
    internal sealed class Report
    {
        private ReportDetails _galvefenReport;
        private ReportDetails _msReport;

        private bool _hasReport;

        /// <summary>
        /// Gets a value which indicates whether has this report any information useful for user.
        /// </summary>
        /// <value>
        /// <c>true</c> if report has such information; otherwise, <c>false</c>.
        /// </value>
        public bool HasReport { get { return _hasReport; } }
        
        /// <summary>
        /// Gets a report generated as result of complex analysis, performed by <see cref="SSAT.BrasaFen.BrasaFenFacade"/>.
        /// </summary>
        /// <value>A report generated as result of complex analysis, performed by <see cref="SSAT.BrasaFen.BrasaFenFacade"/>.</value>
        public ReportDetails GalvefenReport { get { return _galvefenReport; } }
        
        /// <summary>
        /// Gets a report generated as result of Microsoft's Authentification Troubleshooter execution.
        /// </summary>
        /// <value>A report generated as result of Microsoft's Authentification Troubleshooter execution.</value>
        public ReportDetails MSReport { get { return _msReport; } }

        /// <summary>
        /// Creates a new instance of report with specified analysers' results.
        /// </summary>
        /// <param name="galvefenReport">A report of Authentification Troubleshooter ("GALVEFEN") analyser</param>
        /// <param name="msReport">A report of Microsoft's Authentification Troubleshooter ("MS") analyser</param>
        public Report(ReportDetails galvefenReport, ReportDetails msReport)
        {
            this._galvefenReport = galvefenReport;
            this._msReport = msReport;

            // Must run before any save, so that the save paths never receive a null report when
            // the GALVEFEN report was missing.
            WriteThatProblemNotFoundInCaseOfNull();
        }

        /// <summary>
        /// When no GALVEFEN report is given, both reports become the same placeholder saying no problems
        /// were found, and HasReport is false. An MS report passed alongside a null GALVEFEN report is
        /// replaced.
        /// </summary>
        private void WriteThatProblemNotFoundInCaseOfNull()
        {
            _hasReport = true;

            // Only the GALVEFEN report decides HasReport; a null MS report with a non-null GALVEFEN report
            // passes through unchanged and makes SaveMsReport throw.
            if (_galvefenReport == null)
            {
                _hasReport = false;

                _galvefenReport = new ReportDetails();
                _galvefenReport.Write(Resources.NotFoundAnyProblems);
                _msReport = _galvefenReport;
            }
        }

        /// <summary>
        /// Writes content of report's first report to specified stream.
        /// </summary>
        /// <param name="stream">Stream user as storage</param>
        /// <remarks>Use this method to send the "GALVEFEN" report to printer or to save this report on disk, or another implementation of
        /// <see cref="System.IO.Stream"/>.</remarks>
        public void Save(Stream stream)
        {
            SaveReportToStream(stream, _galvefenReport);
        }

        /// <summary>
        /// Writes content of report's first report to specified file.
        /// </summary>
        /// <param name="file">Path to file</param>
        public void Save(string file)
        {
            // FileMode.Create overwrites an existing file; the stream is closed by the writer
            // inside SaveReportToStream.
            Save(new FileStream(file, FileMode.Create));
        }

        /// <summary>
        /// Writes content of report's second report to specified stream.
        /// </summary>
        /// <param name="stream">Stream user as storage</param>
        /// <remarks>Use this method to send the "MS" report to printer or to save this report on disk, or another implementation of
        /// <see cref="System.IO.Stream"/>.</remarks>
        public void SaveMsReport(Stream stream)
        {
            SaveReportToStream(stream, _msReport);
        }

        /// <summary>
        /// Writes content of report's second report to specified file.
        /// </summary>
        /// <param name="file">Path to file</param>
        public void SaveMsReport(string file)
        {
            SaveMsReport(new FileStream(file, FileMode.Create));
        }

        /// <summary>
        /// The report is checked inside the writer's using, so a null report still closes the
        /// stream.
        /// </summary>
        private static void SaveReportToStream(Stream stream, ReportDetails report)
        {
            Verification.CheckArgumentForNull(stream, "stream");

            // Disposing the writer also closes the caller's stream, so a stream cannot be reused
            // after a save.
            using (var writer = new StreamWriter(stream))
            {
                Verification.CheckArgumentForNull(report, "report");
                writer.WriteLine(report.GetContent());
            }
        }
    }
}
