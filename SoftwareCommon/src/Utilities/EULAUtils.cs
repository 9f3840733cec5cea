using System.IO;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Utilities for handling the End User License Agreement via settings file.
/// </summary>
public static class EULAUtils
{
   private const string EULASettingsFileName = "EULASettings.json";

   private const string CompanyDirectoryName = "Alrinor Microsystems";
   private const string SoftwareSuiteDirectoryName = "Cyvonex";

   /// <summary>
   /// Raising this value makes every stored acceptance stale and prompts the user again.
   /// </summary>
   private const int EULAVersion = 1;
   private const string EULAAcceptedVersionProperty = "EULAAcceptedVersion";

   /// <summary>
   /// Check if EULA was already accepted by the user.
   /// </summary>
   public static bool IsEULAAccepted()
   {
      var eulaSettingsFilePath = GetEULASettingsFilePath();
      if (!File.Exists(eulaSettingsFilePath))
      {
         return false;
      }
      // A non-null result is treated as a load failure, so an unreadable or malformed file counts
      // as not accepted.
      if (Json.TryLoadFromJsonFile<Dictionary<string, int>>(eulaSettingsFilePath, out var eulaSettings) != null)
      {
         // File is there but seems to be broken
         return false;
      }

      if (!eulaSettings.TryGetValue(EULAAcceptedVersionProperty, out int eulaVersion))
      {
         // Incorrect file version
         return false;
      }

      if (eulaVersion != EULAVersion)
      {
         // Prompt for acceptance again if there is a newer EULA version
         return false;
      }

      return true;
   }

   /// <summary>
   /// To be called by the EULA acceptance dialog to remember the acceptance.
   /// </summary>
   /// <returns>
   /// Returns error message (<code>string</code>) if saving acceptance flag failed,
   /// returns <code>null</code> if all went well.
   /// </returns>
   public static string? RememberEULAAccepted()
   {
      // Every exception, including access and I/O errors, becomes a returned message, so callers
      // must check the result.
      try
      {
         // Save the EULA accepted flag for the future
         var eulaSettingsFilePath = GetEULASettingsFilePath();
         // Creates the folders under LocalApplicationData on first save. This has no effect if
         // they already exist.
         Directory.CreateDirectory(Path.GetDirectoryName(eulaSettingsFilePath)!);
         var eulaSettings = new Dictionary<string, int> {{EULAAcceptedVersionProperty, EULAVersion}};
         // Replaces the whole file, so only the acceptance key remains.
         Json.SaveToJsonFile(eulaSettingsFilePath, eulaSettings);
      }
      catch (Exception ex)
      {
         return ex.Message;
      }

      return null;
   }

   private static string GetEULASettingsFilePath()
   {
      return Path.Combine(
         Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
         CompanyDirectoryName,
         SoftwareSuiteDirectoryName,
         EULASettingsFileName);
   }
}
