using System;

namespace ERPConnect
{
	/// <summary>
	/// Settings for Secure Network Communication (SNC).
	/// </summary>
	public class SNCSettings
	{
		/// <summary>
		/// Whether SNC is used.
		/// </summary>
		public bool Enabled { get; set; }

		/// <summary>
		/// Path of the SNC library; if empty, it follows from <see cref="Mechanism"/>.
		/// </summary>
		public string LibraryPath { get; set; } = string.Empty;

		public SNCMechanism Mechanism { get; set; } = SNCMechanism.NTLM;

		/// <summary>
		/// The SNC name of the SAP application server.
		/// </summary>
		public string PartnerName { get; set; } = string.Empty;

		/// <summary>
		/// The own SNC name; if empty, the SNC library's default.
		/// </summary>
		public string OwnName { get; set; } = string.Empty;

		public SNCQualityOfProtection QualityOfProtection { get; set; } = SNCQualityOfProtection.Default;

		/// <summary>
		/// The library path to use: <see cref="LibraryPath"/>, else the SAP library for <see cref="Mechanism"/>; null for the SAP default.
		/// </summary>
		internal string GetLibraryPath()
		{
			if (!string.IsNullOrEmpty(LibraryPath))
				return LibraryPath;
			switch (Mechanism)
			{
				case SNCMechanism.Kerberos5:
					return IntPtr.Size == 8 ? "GX64KRB5.DLL" : "GSSKRB5.DLL";
				case SNCMechanism.NTLM:
					return IntPtr.Size == 8 ? "GX64NTLM.DLL" : "GSSNTLM.DLL";
				default:
					return null;
			}
		}
	}
}
