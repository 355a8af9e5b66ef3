/*
 * Holds the library's shared names and constants: the assembly name, the provider names that
 * Provider matches to pick a factory, sentinel values for unset data, and three keyword strings.
 */
using System;

namespace Obvetro.DataService
{

  public class Globals
  {
    public Globals()
    {
    }
    public static string AssemblyName {
      get {
        return "Obvetro.DataService";
      }
    }

    public static string NameSpace {
      get {
        return AssemblyName;
      }
    }

    /// <summary>
    /// The current dll based on the machines .net framework
    /// </summary>
    public static System.Reflection.Assembly Assembly {
      get {
        // Loads by name on every get, and a failed load throws rather than returning null.
        return System.Reflection.Assembly.Load(AssemblyName);
      }
    }

    /// <summary>
    /// Valid providers
    /// </summary>
    public class ValidProviders
    {
      public ValidProviders()
      {
      }
      /// <summary>
      /// Provider's Initialize matches these ignoring case, but ConcatChr compares with them
      /// exactly.
      /// </summary>
      public static string Oracle = "Oracle";
      public static string SQLServer = "SQLServer";
      public static string OleDb = "OleDb";
      public static string MySql = "MySql";
    }

    /// <summary>
    /// Constants that identify default values for data types
    /// </summary>
    public class DataTypeConst
    {
      public DataTypeConst()
      {
      }

      /// <summary>
      /// Undefined numbers use their type's smallest value, while the undefined date uses the
      /// largest.
      /// </summary>
      public static int UNDEFINED_INT = int.MinValue;
      public static Int64 UNDEFINED_INT64 = Int64.MinValue;
      public static decimal UNDEFINED_DECIMAL = decimal.MinValue;
      public static float UNDEFINED_FLOAT = float.MinValue;
      public static long UNDEFINED_LONG = long.MinValue;
      public static DateTime UNDEFINED_DATETIME = DateTime.MaxValue;
    }

    public static string BYPASS_SYNC_KEYWORD = "NO_SESSION_KEY_CHANGE";
    public static string SYNC_CONTROL_KEYWORD = "REQUEST_SYNC_TOKEN_STRING";
    public static string USER_NEEDS_TO_CHANGE_PASSWORD = "USER_NEEDS_TO_CHANGE_PASSWORD";
  }

}
