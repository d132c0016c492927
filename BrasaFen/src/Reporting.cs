/*
 * Builds a text report in memory that starts with a separator line and grows with each Write or
 * WriteFormat call. Print shows the text on the console. Save asks the user whether to write it to
 * a file, and if so under which name and how to handle an existing file.
 */
using System;
using System.IO;
using System.Text;

namespace BrasaFen
{
    internal class Reporting
    {
        /// <summary>
        /// Holds the whole report, starting with the separator; every method reads or appends to
        /// this one buffer.
        /// </summary>
        private StringBuilder Content = null;

        public Reporting()
        {
            Content = new StringBuilder("\r\n========================================================= \r\n");
        }
        
        /// <summary>
        /// Copies the other report's current text into a new buffer, so later writes to either
        /// report do not show in the other.
        /// </summary>
        public Reporting(Reporting rpt)
        {
            Content = new StringBuilder(rpt.Content.ToString());
        }

        public bool Write(string NewString)
        {
            Content.AppendLine(NewString);
            return true;
        }
        
        /// <summary>
        /// Takes a single format argument, so the format string can only use {0}; a higher index
        /// throws FormatException.
        /// </summary>
        public bool WriteFormat(string NewString, object obj)
        {
            Content.AppendFormat(NewString, obj);
            Content.AppendLine();
            return true;
        }

        public void Save(bool fMSreport)
        {
            // Loops until N, end of input, a successful save, or a write failure. Any answer other
            // than Y or N asks the question again.
            while(true)
            {
                string yesOrNo="";
                if (!fMSreport)
				{
                    Console.WriteLine ("\r\n Do you want to save this repot to a file? (Y/N)");
				}
                else
                {
                    Console.WriteLine("\r\n You can choose to help to improve this tool.");
                    Console.WriteLine("Do you want to save all the data and send it to Microsoft for investigation? (Y/N)");
                }

                // ReadLine returns null at end of input, which counts as N.
                yesOrNo = System.Console.ReadLine() ?? "N";

                if (yesOrNo.Equals("N", StringComparison.OrdinalIgnoreCase))
				{
                    break;
				}

                if (yesOrNo.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Enter the file name  with path where you want to save the report");

                    // If input ends here, name is null: File.Exists returns false and WriteAllText
                    // throws, which the catch below logs.
                    string name = Console.ReadLine();
                    // 0 means the file did not exist, 1 means overwrite, and 2 means append; both
                    // 0 and 1 use WriteAllText.
                    int fileAction = 0;
                    if (File.Exists(name))
                    {
                        Console.WriteLine("{0} already exists.", name);
                        Console.WriteLine("Overwrite/ Append/ Cancel? (O/A/C)");
                        // End of input counts as Cancel.
                        string choice = Console.ReadLine() ?? "C";

                        if (choice.Equals("O", StringComparison.OrdinalIgnoreCase))
                        {
                            fileAction = 1;
                        }
                        else if (choice.Equals("A", StringComparison.OrdinalIgnoreCase))
                        {
                            fileAction = 2;
                        }
                        else
                        {
                            // Cancel, or any other answer, restarts the loop at the save question
                            // rather than asking for a new name.
                            continue;
                        }
                    }
                    try
                    {
                        if(1 == fileAction || 0 == fileAction)
                        {
                            File.WriteAllText(name, Content.ToString());
                        }
                        else if(2 == fileAction)
                        {
                            File.AppendAllText(name, Content.ToString());
                        }
                        else
                        {
                            throw new ApplicationException("Unknown action");
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Cannot save the report.");
                        Console.WriteLine("See Error Log for details.");
                        Logging.LogTheError(e.Message);
                        // Returns after logging rather than looping, so a failed write is not
                        // retried.
                        return;
                    }
                    
                    Console.WriteLine("The report has been saved.");
                    if (fMSreport)
                    {
                        Console.WriteLine("Please send the file to the community.");
                    }
                    break;
                }
            }
        }

        public void Print()
        {
            Console.Write(Content.ToString());
        }
    }
}
