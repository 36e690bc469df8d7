/*
 * Runs a command-line batch that sends each file matching a folder and pattern to the remote
 * converter and writes each result to an output folder. GetCmdArguments parses the options, and
 * its handler overwrites the static fields that hold the source folder, file filter, output
 * folder, output name and naming rule. Main then reads those fields, so parsing must run first.
 * Files are converted one by one. A failed file is printed and skipped, while an error outside
 * that loop ends the run with exit code -1.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Configuration;

namespace PrileDor
{
    internal class Program
    {
        private static string sourceFolder = Directory.GetCurrentDirectory();
        private static string targetFolder = Directory.GetCurrentDirectory();
        private static string sourceFileFilter = "*.xml";
        /// <summary>
        /// Output name for the file being processed. Only -o sets it in advance; in that case more
        /// than one input file aborts the run.
        /// </summary>
        private static string targetFile = string.Empty;
        /// <summary>
        /// Captures everything after the last slash up to the final extension; with the default
        /// replacement "a.xml" becomes "EVRADORPretvorjenXML_a.xml".
        /// </summary>
        private static Regex fileNameRegex = new Regex(@"([^\/]*)(\.\w+)$");
        private static string fileNameReplace = "EVRADORPretvorjenXML_$1$2";
        private static bool addComments = false;
        /// <summary>
        /// When false, the name returned by the server replaces the locally derived name. A file
        /// name in -o, or either -rx or -rr, sets it to true.
        /// </summary>
        private static bool resultFileHasCustomName = false;

        /// <summary>
        /// Positions in allowedArguments. GetCmdArguments casts these to pick each option's alias,
        /// so both lists must keep the same order.
        /// </summary>
        enum arguments
        {
            InputFolder,
            OutputFolder,
            RegEx,
            RegExReplacement,
            Help,
            Comment
        }
        static List<string> allowedArguments = new List<string>() { "-i", "-o", "-rx", "-rr", "-c" };
        private static Regex argCmdRegex = new Regex("^-[^ ]*");
        private static int Main(string[] args)
        {
            Console.WriteLine("eSlog XML pretvornik v" + Const.ProductVersion);
            try
            {
                // Non-zero results other than 555 are parse errors and are returned as the exit code;
                // 555 is the handler's marker that parsing succeeded. Zero, such as help output,
                // ends with exit code 0 and converts nothing.
                var argsResult=GetCmdArguments(args);
                if (argsResult != 0 && argsResult != 555)
                {
                    return argsResult;
                }
                else if (argsResult == 555)
                {
                    // ConverterUrl must be set, but Proxy may be missing from the configuration.
                    var evradorConverterUrl = ConfigurationManager.AppSettings["ConverterUrl"];
                    if (string.IsNullOrWhiteSpace(evradorConverterUrl))
                        throw new Exception("Oddaljen naslov do pretvornika eSlog dokumentov ni definiran.");

                    Console.WriteLine("Oddaljeni naslov strežnika " + evradorConverterUrl);
                    var proxyAddress = ConfigurationManager.AppSettings["Proxy"];

                    using (var converter = new EVRADORConverterClient(evradorConverterUrl, proxyAddress))
                    {
                        DirectoryInfo dir = new DirectoryInfo(sourceFolder);
                        // GetFiles searches only the top folder, not subfolders, using the
                        // wildcard pattern from -i or the default *.xml.
                        FileInfo[] files = dir.GetFiles(sourceFileFilter);

                        Console.WriteLine("Vhodna mapa " + sourceFolder);
                        Console.WriteLine(string.Format("Število datotek, ki ustrezajo iskalnemu kriteriju \"{0}\": {1}.",
                            sourceFileFilter, files.Length));
                        Console.WriteLine("Izhodna mapa " + targetFolder + "\n");

                        // One-based counter for the "[n/total]" progress line.
                        var procesed = 1;
                        foreach (var file in files)
                        {
                            // A name preset by -o is allowed only for a single input file.
                            // Otherwise the regex rule derives the name from the input name; by
                            // default invoice.xml becomes EVRADORPretvorjenXML_invoice.xml.
                            if (!string.IsNullOrWhiteSpace(targetFile))
                            {
                                if (files.Length > 1)
                                {
                                    throw new Exception(string.Format("Nedovoljeno eksplicitno definirati ime izhodne datoteke ({0}), če imamo več vhodnih datotek ({1}).",
                                        targetFile, files.Length));
                                }
                            }
                            else
                                targetFile = fileNameRegex.Replace(file.Name, fileNameReplace);

                            Console.WriteLine(string.Format("[{0}/{1}] {2}", procesed, files.Length, file.Name));
                            try
                            {
                                // Any exception from reading, converting or writing one file is
                                // caught below. Its innermost message is printed and the loop
                                // moves on to the next file.
                                var data = converter.Convert(File.ReadAllBytes(file.FullName), file.Name, addComments);
                                if (data!=null && data.FileData != null)
                                {
                                    // Path.GetFileName cuts the server's name down to its last
                                    // path segment before it is joined with targetFolder.
                                    if (!resultFileHasCustomName)
                                        targetFile = Path.GetFileName(data.FileName);
                                    // WriteAllBytes replaces any existing file with the same name.
                                    File.WriteAllBytes(Path.Combine(targetFolder, targetFile), data.FileData);
                                    Console.WriteLine("\t>> Pretvorba uspešna");
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("\t>> Napaka : " + ex.GetBaseException().Message);
                            }

                            // Cleared so the next file derives its own name instead of reusing
                            // this one.
                            targetFile = string.Empty;
                            procesed++;
                        }
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Errors such as a missing ConverterUrl, or a preset output name with several
                // inputs, end here with exit code -1.
                return -1;
            }
        }
        /// <summary>
        /// Builds a System.CommandLine root command with four string options and invokes it. The
        /// handler stores the parsed values in the static fields and returns 555, so Invoke yields
        /// 555 only when the handler ran.
        /// </summary>
        private static int GetCmdArguments(string[] args)
        {

            // Any token that matches no option fails parsing instead of being ignored.
            var cmd = new RootCommand("Klient za online pretvornik eSlog eRacunov")
            {
                TreatUnmatchedTokensAsErrors = true
            };
            // Aliases come from allowedArguments by enum position: -i, -o, -rx and -rr. The
            // handler's parameter names i, o, rx and rr must match these aliases for values to
            // bind.
            cmd.AddOption(new Option(allowedArguments.ElementAt((int)arguments.InputFolder) ?? "", "Vhodna mapa ali posamezna vhodna datoteka")
            {
                Argument = new Argument<string>(),
            });
            cmd.AddOption(new Option(allowedArguments.ElementAt((int)arguments.OutputFolder) ?? "", "Izhodna mapa ali posamezna izhodna datoteka")
            {
                Argument = new Argument<string>(),
            });
            cmd.AddOption(new Option(allowedArguments.ElementAt((int)arguments.RegEx) ?? "", "Regularni izraz po katerem razčlenimo ime vhodne datoteke")
            {
                Argument = new Argument<string>(),
            });
            cmd.AddOption(new Option(allowedArguments.ElementAt((int)arguments.RegExReplacement) ?? "", "Pravilo po katerem sestavimo ime izhodne datoteke s členi vhodne")
            {
                Argument = new Argument<string>(),
            });
            cmd.Handler = CommandHandler.Create<string, string, string, string>((i, o, rx, rr) =>
            {
                // An existing folder named without the trailing separator is taken as a folder.
                var inputArg = Directory.Exists(i) && !Path.EndsInDirectorySeparator(i) ? i + Path.DirectorySeparatorChar : i;
                var outputArg = Directory.Exists(o) && !Path.EndsInDirectorySeparator(o) ? o + Path.DirectorySeparatorChar : o;

                // Comments are requested on every run that reaches this handler.
                addComments = true;
                if (!string.IsNullOrWhiteSpace(inputArg))
                {
                    var fname = Path.GetFileName(inputArg);
                    // GetDirectoryName returns null for a root such as "C:\", so the root itself
                    // becomes the folder.
                    var fpath = Path.GetDirectoryName(inputArg) ?? Path.GetPathRoot(inputArg);
                    if (!string.IsNullOrWhiteSpace(fname))
                        sourceFileFilter = fname;
                    if (!string.IsNullOrWhiteSpace(fpath))
                        sourceFolder = fpath;
                }

                if (!string.IsNullOrWhiteSpace(outputArg))
                {
                    // A file name in -o fixes the output name and marks it custom, so the server's
                    // name is not used.
                    var fname = Path.GetFileName(outputArg);
                    var fpath = Path.GetDirectoryName(outputArg) ?? Path.GetPathRoot(outputArg);
                    if (!string.IsNullOrWhiteSpace(fname))
                    {
                        resultFileHasCustomName = true;
                        targetFile = fname;
                    }
                    if (!string.IsNullOrWhiteSpace(fpath))
                        targetFolder = fpath;
                }

                // -rx and -rr are applied only when -o gave no file name. Either one marks the
                // name as custom, so the regex result is kept instead of the server's name.
                if (string.IsNullOrWhiteSpace(targetFile))
                {
                    if (!string.IsNullOrWhiteSpace(rx))
                    {
                        resultFileHasCustomName = true;
                        fileNameRegex = new Regex(rx);
                    }
                    if (!string.IsNullOrWhiteSpace(rr))
                    {
                        resultFileHasCustomName = true;
                        fileNameReplace = rr;
                    }
                }

                return 555;
            });
            return cmd.Invoke(args);
        }
    }
}
