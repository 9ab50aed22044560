/*
 * Wraps a single current registry key: OpenKey or CreateKey sets it, GetValue, SetValue and
 * DeleteValue act on it, and Close releases it. Callers pair each OpenKey with Close, as Program
 * does, because opening replaces the held key.
 */
using Microsoft.Win32;
using System;

namespace CydaTro
{
	public class RegistryHelper
	{
		private RegistryKey CurrentKey { get; set; }

		public RegistryHelper()
		{
			CurrentKey = null;
		}

		/// <summary>
		/// Only two hive names are accepted; a missing HKLM key gives false, while a missing HKCU
		/// key is created. Any other name or an exception gives false.
		/// </summary>
		public bool OpenKey(string registryKey, string key, bool writeAble = false)
		{
			bool rt = true;
			try
			{
				switch (registryKey)
				{
					case "HKEY_LOCAL_MACHINE":
						CurrentKey = Registry.LocalMachine.OpenSubKey(key, writeAble);
						if (CurrentKey == null)
							rt = false;
						break;
					case "HKEY_CURRENT_USER":
						CurrentKey = Registry.CurrentUser.OpenSubKey(key, writeAble);
						if (CurrentKey == null)
							rt = CreateKey(registryKey, key);
						break;
					default:
						rt = false;
						break;
				}
			}
			catch (Exception)
			{
				rt = false;
			}
			return rt;
		}

		/// <summary>
		/// Returns false when no key is open.
		/// </summary>
		public bool Close()
		{
			bool rt = true;
			if (CurrentKey != null)
			{
				CurrentKey.Close();
				CurrentKey = null;
			}
			else
				rt = false;
			return rt;
		}

		/// <summary>
		/// Returns null when no key is open, the value is absent, or the read fails.
		/// </summary>
		public object GetValue(string name)
		{
			try
			{
				if (CurrentKey != null)
				{
					return CurrentKey.GetValue(name);
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// Only HKEY_CURRENT_USER is supported; any other hive returns false.
		/// </summary>
		public bool CreateKey(string registryKey, string key)
		{
			var rt = true;
			try
			{
				if (registryKey == "HKEY_CURRENT_USER")
					CurrentKey = Registry.CurrentUser.CreateSubKey(key);
				else
				{
					rt = false;
					return false;
				}
			}
			catch (Exception)
			{
				rt = false;
			}
			return rt;
		}

		public bool SetValue(string name, object value)
		{
			var rt = true;
			if (CurrentKey == null) return false;
			try
			{
				CurrentKey.SetValue(name, value);
			}
			catch (Exception)
			{
				rt = false;
			}
			return rt;
		}

		/// <summary>
		/// A missing value still returns true; with no key open the call throws, which is caught,
		/// so it returns false.
		/// </summary>
		public bool DeleteValue(string key)
		{
			var rt = true;
			try
			{
				CurrentKey.DeleteValue(key, false);
			}
			catch (Exception)
			{
				rt = false;
			}
			return rt;
		}
	}
}
