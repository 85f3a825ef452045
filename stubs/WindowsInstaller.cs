// Stand-in for the Windows Installer automation interface (msi.dll), which Linux lacks.
// Each call is handed to Debian's libmsi (package libmsi0), which reads the real .msi file and runs the SQL.
using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
  public enum MsiOpenDatabaseMode { msiOpenDatabaseModeReadOnly = 0 }

  public class Installer
  {
    public Database OpenDatabase(string path, MsiOpenDatabaseMode mode)
    {
      IntPtr error;
      uint flags = mode == MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly ? 1u : 0u;
      IntPtr database = Libmsi.Check(Libmsi.libmsi_database_new(path, flags, null, out error), error);
      // libmsi gives NULL, with no error, for a file it cannot open.
      if (database == IntPtr.Zero)
        throw new COMException("OpenDatabase failed: " + path);
      return new Database(database);
    }
  }

  public class Database
  {
    readonly IntPtr handle;
    internal Database(IntPtr handle) { this.handle = handle; }

    public View OpenView(string sql)
    {
      IntPtr error;
      return new View(Libmsi.Check(Libmsi.libmsi_query_new(handle, sql, out error), error));
    }
  }

  public class View
  {
    readonly IntPtr handle;
    internal View(IntPtr handle) { this.handle = handle; }

    public void Execute(Record record)
    {
      IntPtr error;
      Libmsi.Check(Libmsi.libmsi_query_execute(handle, record == null ? IntPtr.Zero : record.handle, out error), error);
    }

    // libmsi gives NULL after the last row.
    public Record Fetch()
    {
      IntPtr error;
      IntPtr record = Libmsi.Check(Libmsi.libmsi_query_fetch(handle, out error), error);
      return record == IntPtr.Zero ? null : new Record(record);
    }

    public void Close()
    {
      IntPtr error;
      Libmsi.Check(Libmsi.libmsi_query_close(handle, out error), error);
    }
  }

  public class Record
  {
    internal readonly IntPtr handle;
    internal Record(IntPtr handle) { this.handle = handle; }

    public string get_StringData(int field) { return Libmsi.libmsi_record_get_string(handle, (uint)field); }

    public int get_IntegerData(int field) { return Libmsi.libmsi_record_get_int(handle, (uint)field); }
  }

  static class Libmsi
  {
    const string Lib = "libmsi.so.0";

    // A GError holds two 32-bit ints, its domain and code, then its message.
    internal static T Check<T>(T result, IntPtr error)
    {
      if (error != IntPtr.Zero)
        throw new COMException(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(error, 8)));
      return result;
    }

    [DllImport(Lib)] internal static extern IntPtr libmsi_database_new(string path, uint flags, string persist, out IntPtr error);
    [DllImport(Lib)] internal static extern IntPtr libmsi_query_new(IntPtr database, string sql, out IntPtr error);
    [DllImport(Lib)] internal static extern bool libmsi_query_execute(IntPtr query, IntPtr record, out IntPtr error);
    [DllImport(Lib)] internal static extern IntPtr libmsi_query_fetch(IntPtr query, out IntPtr error);
    [DllImport(Lib)] internal static extern bool libmsi_query_close(IntPtr query, out IntPtr error);
    [DllImport(Lib)] internal static extern string libmsi_record_get_string(IntPtr record, uint field);
    [DllImport(Lib)] internal static extern int libmsi_record_get_int(IntPtr record, uint field);
  }
}
