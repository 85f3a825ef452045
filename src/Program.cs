/*
 * Finds every .msi package cached under %windir%\Installer whose Property table gives the
 * Manufacturer named by the constants, then deletes those files. DetermineMsiData reads each
 * package's properties into a Hashtable that Main checks. Matches are collected first and deleted
 * only after a ten-second pause. Output goes to the console or to a log file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using WindowsInstaller;

namespace MsiCleanup
{
  class Program
  {
    const string PropertyName = "Manufacturer";
    const string PropertyNameValue = "Matrox Imaging";

    static void Main(string[] args)
    {
      if (args.Length > 0)
      {
        // Any first argument containing "silent", in any case, sends output to
        // %temp%\MsiCleanup.log. AutoFlush keeps lines on disk, since the writer is never closed.
        if (args[0].ToLower().Contains("silent"))
          Console.SetOut(new StreamWriter(Environment.GetEnvironmentVariable("temp") + "\\MsiCleanup.log") { AutoFlush = true });
      }

      Hashtable msiData = null;

      List<string> filesToBeDeleted = new List<string>();
      string fileToInstall = null;

      string[] fileList = Directory.GetFiles(Environment.GetEnvironmentVariable("windir") + "\\Installer", "*.msi");

      int i = 0;
      foreach (string file in fileList)
      {
        FileInfo fileInfo = new FileInfo(file);
        msiData = DetermineMsiData(fileInfo);

        // A null table, from a missing file, or an absent Manufacturer key compares unequal and
        // takes the else branch.
        if (msiData?[PropertyName]?.ToString() == PropertyNameValue)
        {
          try
          {
            filesToBeDeleted.Add(file);
            Console.WriteLine("Msi {0}: {1}", i, file);
            i++;
          }
          catch (Exception ex)
          {
            Console.WriteLine(ex.Message);
          }
        }
        else
        {
          // Ends up holding the last non-matching file, or null if every file matched or none was
          // found.
          fileToInstall = file;
        }
      }

      // Each pass re-reads the same file and overwrites msiData.
      for (int j = 0; fileToInstall != null && j < 100; j++)
      {
        msiData = DetermineMsiData(new FileInfo(fileToInstall));
      }


      Thread.Sleep(10000);

      foreach (string fileToDelete in filesToBeDeleted)
      {
        try
        {
          // A failed delete, such as access denied, is logged and the loop moves on to the next
          // file.
          File.Delete(fileToDelete);
          Console.WriteLine("{0} deleted.", fileToDelete);
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex.Message);
        }
      }
    }

    private static Hashtable DetermineMsiData(FileInfo msiFile)
    {
      if (!msiFile.Exists)
        return (null);

      Hashtable properties = new Hashtable();

      Installer installer = new WindowsInstaller.Installer();

      // Read-only mode keeps the scan from altering the cached packages.
      Database database = installer.OpenDatabase(msiFile.FullName, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);

      View viewProperties = database.OpenView("Select `Property`,`Value` FROM `Property`");
      viewProperties.Execute(null);

      Record propertyRecord = viewProperties.Fetch();

      while (propertyRecord != null)
      {
        if (propertyRecord.get_StringData(1).CompareTo("ProductLanguage") == 0)
        {
          try
          {
            // ProductLanguage is stored as an LCID and becomes the culture's display name, e.g.
            // 1033 gives "English (United States)". An unknown LCID throws, is swallowed, and
            // leaves the key absent.
            CultureInfo ci = new CultureInfo(propertyRecord.get_IntegerData(2));
            properties.Add("ProductLanguage", ci.DisplayName);
          }
          catch { }
        }
        else
        {
          // A duplicate property name makes Hashtable.Add throw outside any catch.
          properties.Add(propertyRecord.get_StringData(1), propertyRecord.get_StringData(2));
        }
        propertyRecord = viewProperties.Fetch();
      }
      viewProperties.Close();

      return (properties);
    }
  }
}
