using System;

namespace ERPConnect
{
	/// <summary>
	/// Lic stellt für die Freischaltung und Beschränkung den Vertriebspartner nötigen Teile der Bibliothek bereit.
	/// Die Klasse nimmt den LicenseKey entgegen und prüft ihn und stellt die Eigenschaften ExpirationDate und IsMaintenanceExpired bereit.
	/// </summary>
	public static class LIC
	{
		private static bool IsExpired
		{
			get {
				// This compares against local time. ExpirationDate only reflects the current key
				// after IsKeyValid has run for it.
				return ExpirationDate<DateTime.Now;
			}
		}
		private static string licenseKey=null;
		/// <summary>
		/// Es muss das passende License Key angegeben werden, damit die Komponente verwendet werden kann.
		/// </summary>
		/// <param name="key"></param>
		public static void SetLic(string key)
		{
			// The key is stored before validation, so it stays set even when IsValid throws.
			licenseKey=key;
			IsValid();
		}
		/// <summary>
		/// Prüft den Lizenkeyschlüssel ob er gültigt ist und erzeugt gegebenenfalls eine Exception.
		/// </summary>
		/// <returns></returns>
		private static bool IsKeyValid()
		{
			// bei leerem Key sofort zurück
			if(string.IsNullOrEmpty(licenseKey))
				return true;
            // Zeitscheibenbasierte Lizenzen
            
            char[]        array     =  licenseKey.ToCharArray();
            // Only the first 10 characters count, and their character codes are summed.
            int           addition  =  0;
            if (array.GetLength(0)<10)
                return false;
            for(int i=0; i<10;i++)
            {
                byte       code    = Convert.ToByte(array[i]);
                addition  += code;

            }

            // Undokumentiert: Unbegrenzte Version (no time limit)
            if (addition == 650)
            {
                LIC.ExpirationDate = new DateTime(2100, 1, 1);
                return true;
            }
            // Each point above 650 pushes the expiration date one month past the base date. For
            // example, a sum of 653 adds three months.
            if(addition>650) 
            {
                
                DateTime ExpDate = new DateTime(2005, 8, 1);
                ExpDate = ExpDate.AddMonths(addition - 650);
                LIC.ExpirationDate = ExpDate;
                return true;
            }
            return false;
		}

        private static bool IsMaintenanceExpired()
        {
	        // no need to check for maintenance if we didn't get a license key or if the inactive set wasn't loaded for some reason
	        if (string.IsNullOrEmpty(licenseKey) || InactiveSerialNumbers.list == null)
				return false;

	        // extract the base number of the license key (customer's serial number)
	        var baseNumber = licenseKey.Substring(0, 10);

			// loop over the base number of each serial number in the inactive serial number set
			// and compare it to our base number
	        foreach (var serialNumber in InactiveSerialNumbers.list)
	        {
		        // Entries that are null or shorter than 10 characters are skipped. The first 10
		        // characters are compared case-insensitively.
		        if (serialNumber != null && 
			        serialNumber.Length >= 10 && 
			        baseNumber.Equals(serialNumber.Substring(0, 10), StringComparison.OrdinalIgnoreCase))
		        {
			        return true;
		        }
	        }
	        return false;
        }       

		/// <summary>
		/// Diese Methode prüft den License Key überprüft ihn und löst beim Fehlschlag eine Exception aus.
		/// </summary>
		/// <returns>Wenn die Prüfung erfolgreich ist, dann wird true zurück gegeben</returns>
		/// <remarks>
		/// Die Besonderheit an der License Key ist, dass der Laufzeitschlüssel das Verfallsdatum mit enthält. 
		/// 
		/// Defaultmässig müssen nur die ersten 10 Stellen ausgewertet werden. Der Rest ist für die erweiterte Schlüsselvergaben reserviert.
		/// </remarks>
		public static bool IsValid()
		{
			// The order matters. IsKeyValid sets the ExpirationDate that IsExpired reads. It also
			// rejects keys shorter than 10 characters, which the Substring in IsMaintenanceExpired
			// relies on.
			if(!IsKeyValid())
			{
				throw new ERPException("License is not valid. Please check your license key or contact support.");
			}
			if(IsExpired)
			{
				throw new ERPException("License has expired. Please check your license key or contact support.");
			}
			if(IsMaintenanceExpired())
			{
				throw new ERPException("Your maintenance for license '" + licenseKey + "' has expired. Please contact support.");
			}
			return true;
		}

		public static DateTime ExpirationDate { get; private set; } = DateTime.SpecifyKind(new DateTime(2022, 5, 14), DateTimeKind.Utc);
	}
}
