/*
 * Keeps the list of known devices and a separate selected-device record, and stores them in
 * DeviceList.json under the user's local application data folder. Initialize must run first: it
 * creates the selected Device with default user and port 49500, builds the path and loads the
 * file. AddDevice and RemoveAllDevices change the list and save it. SetSelDeviceProps copies a
 * list entry's values into the selected record, which is its own object rather than a list item.
 * Most list and selection access happens under m_syncObj.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Crestron.Net.Utils;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelraRex
{
	[DataContract]
	class DeviceList
	{
		#region PROPERTIES
		/// <summary>
		/// Null until Initialize runs; the other methods assume it exists.
		/// </summary>
		List<Device> m_devices;
		string m_strJsonPath = "";
		/// <summary>
		/// Holds copies of values, so edits to a list entry do not show here until
		/// SetSelDeviceProps runs again.
		/// </summary>
		Device m_selDevice;
		string m_strSelectedAddr = "", m_strSelectedAlias = "";
		private object m_syncObj = new object();
		#endregion

		#region PROPERTY METHODS
		/// <summary>
		/// These three [DataMember] properties are all that SaveDeviceList writes; SelDevice is not
		/// saved.
		/// </summary>
		[DataMember]
		public List<Device> Devices { get { return m_devices; } set { m_devices = value; } }
		[DataMember]
		public string SelectedAlias { get { return m_strSelectedAlias; } }
		[DataMember]
		public string SelectedAddress { get { return m_strSelectedAddr; } }
		internal Device SelDevice { get { return m_selDevice; } }
		#endregion

		#region METHODS
		internal void Initialize()
		{
			try
			{
				m_selDevice = new Device();
				m_selDevice.User = VMKClientDef.Administrator;
				m_selDevice.Port = 49500;
				// Creating the folder here lets SaveDeviceList write the file later without a
				// missing-directory failure.
				string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				appData += "\\Crestron\\Crestron Remote";
				if (!Directory.Exists(appData))
				{
					Directory.CreateDirectory(appData);
				}
				m_strJsonPath = appData + "\\DeviceList.json";
				m_devices = new List<Device>();
				// A missing file is not an error: FileNotFoundException is swallowed, leaving an
				// empty list and the default selection.
				LoadDeviceList();
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in DeviceList-Initialize, err={0}", e.Message);
			}
		}

		/// <summary>
		/// 从json配置文件中加载设备列表
		/// </summary>
		private void LoadDeviceList()
		{
			try
			{
				lock (m_syncObj) {
					JObject targetJson = JObject.Parse(File.ReadAllText(m_strJsonPath));
					// Each top-level key is handled by name, and any key other than these three is
					// skipped.
					foreach (var entry in targetJson)
					{
						if (entry.Key == "Devices")
						{
							foreach (dynamic jsonDevice in entry.Value)
							{
								string strAlias = jsonDevice.AliasName;
								string strAddr = jsonDevice.Address;
								Device dev = new Device();
								dev.Address = strAddr;
								// An empty alias falls back to the address, so an entry with only
								// Address "hostA" gets alias "hostA".
								if (string.IsNullOrEmpty(strAlias))
								{
									strAlias = strAddr;
								}
								dev.AliasName = strAlias;
								string strPort = jsonDevice.Port;
								// A missing or empty Port takes the registry value, or 49500 when
								// there is none. A non-numeric string makes Convert.ToInt32 throw,
								// which is caught below and stops loading the remaining entries.
								if (string.IsNullOrEmpty(strPort))
								{
									dev.Port = GetRegistrySetting(VMKClientDef.PortRegValue, 49500);
								}
								else 
								{
									dev.Port = Convert.ToInt32(strPort);
								}
								dev.User = jsonDevice.User;
								Devices.Add(dev);
							}
						}
						else if (entry.Key == "SelectedAddress")
						{
							m_strSelectedAddr = (string)entry.Value;
						}
						else if (entry.Key == "SelectedAlias")
						{
							m_strSelectedAlias = (string)entry.Value;
						}
					}
				}
				// A file with only SelectedAddress still selects a device, because the address is
				// tried as an alias and matches entries whose alias defaulted to their address.
				if (string.IsNullOrEmpty(m_strSelectedAlias))
				{
					m_strSelectedAlias = m_strSelectedAddr;
				}
				// If no entry has this alias, the selected record keeps the defaults set by
				// Initialize.
				SetSelDeviceProps(m_strSelectedAlias);
			}
			catch (FileNotFoundException)
			{

			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in  DeviceList-LoadDeviceList, err={0}", e.Message);
			}
		}

		/// <summary>
		/// 保存设备列表到json文件中
		/// </summary>
		internal void SaveDeviceList()
		{
			try
			{
				lock (m_syncObj) {
					// Newtonsoft honours the data contract, so only the [DataMember] members are
					// written and passwords are left out.
					string json = JsonConvert.SerializeObject(this, Formatting.Indented);
					File.WriteAllText(m_strJsonPath, json);
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in  DeviceList::SaveDeviceList, err={0}", e.Message);
			}
		}

		/// <summary>
		/// Returns the alias of the matched entry before any change, or an empty string when no
		/// entry matched. Any difference, including a different selected alias, updates the entry,
		/// makes newDev's alias the selection and triggers a save. Password is always copied but
		/// never causes a save on its own.
		/// </summary>
		internal string AddDevice(Device newDev)
		{
			bool bNeedSave = false;
			string strOrgAlias = "";
			try
			{
				lock (m_syncObj) {
					Device dev = FindDevice(newDev);
					if (dev != null)
					{
						strOrgAlias = dev.AliasName;
						if (m_strSelectedAlias != newDev.AliasName ||
							dev.AliasName != newDev.AliasName ||
							dev.Address != newDev.Address ||
							dev.Port != newDev.Port ||
							dev.User != newDev.User)
						{
							bNeedSave = true;
							m_strSelectedAlias = newDev.AliasName;
							dev.AliasName = newDev.AliasName;
							dev.Address = newDev.Address;
							dev.Port = newDev.Port;
							dev.User = newDev.User;
						}
					}
					else
					{
						bNeedSave = true;
						dev = new Device();
						dev.AliasName = newDev.AliasName;
						m_devices.Add(dev);
						m_strSelectedAlias = newDev.AliasName;
						dev.Address = newDev.Address;
						dev.Port = newDev.Port;
						dev.User = newDev.User;
					}
					dev.Password = newDev.Password;
				}
				if (bNeedSave) {
					// Runs after the lock is released; SaveDeviceList takes the same lock itself.
					SaveDeviceList();
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in DeviceList-AddDevice, err={0}", e.Message);
			}
			return strOrgAlias;
		}

		internal void RemoveAllDevices()
		{
			try {
				lock (m_syncObj) {
					m_devices.Clear();
				}
				// The empty list is written at once; the selected record and selected alias are
				// left unchanged.
				SaveDeviceList();
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in DeviceList-RemoveAllDevices, err={0}", e.Message);
			}
		}
		internal void SetSelDeviceProps(string strAlias, string strAddr, int iPort, string strUser, string strPwd) {
			try
			{
				lock (m_syncObj) {
					m_selDevice.AliasName = strAlias;
					m_selDevice.Address = strAddr;
					// A port of 0 keeps the current port, which is 49500 right after Initialize.
					if (iPort != 0)
					{
						m_selDevice.Port = iPort;
					}
					m_selDevice.User = strUser;
					m_selDevice.Password = strPwd;
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in SetSelDeviceProps, err={0}", e.Message);
			}
		}

		/// <summary>
		/// Returns true only when an entry has exactly this alias; m_strSelectedAlias is not
		/// changed here.
		/// </summary>
		internal bool SetSelDeviceProps(string strAlias) {
			try
			{
				if (string.IsNullOrEmpty(strAlias)) {
					return false;
				}
				lock (m_syncObj) {
					foreach (Device t in Devices) {
						if (t.AliasName == strAlias) {
							SetSelDeviceProps(t.AliasName, t.Address, t.Port, t.User, t.Password);
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in SetSelDeviceProps, err={0}", e.Message);
			}
			return false;
		}

		private Device FindDevice(string alias)
		{
			try
			{
				foreach (var t in m_devices)
				{
					if (t.AliasName == alias)
					{
						return t;
					}
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in DeviceList-FindDevice, err={0}", e.Message);
			}
			return null;
		}
		/// <summary>
		/// Returns the first entry matching either alias or address. For example, with entries (x,
		/// hostA) then (y, hostB), a device (y, hostA) matches the first entry because its address
		/// is checked before the second entry is reached.
		/// </summary>
		private Device FindDevice(Device devRef) {
			try
			{
				foreach (var t in m_devices)
				{
					if (t.AliasName == devRef.AliasName)
					{
						return t;
					}
					else if (t.Address == devRef.Address)
					{
						return t;
					}
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in DeviceList-FindDevice, err={0}", e.Message);
			}
			return null;
		}
		/// <summary>
		/// A missing key yields iDefault. A value that is not an int makes the cast throw, which is
		/// caught, so iDefault is returned then too.
		/// </summary>
		private int GetRegistrySetting(string strName, int iDefault)
		{
			int iVal = iDefault;
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(VMKClientDef.CrestronRemoteRegKey);
				if (rk != null)
				{
					iVal = (int)rk.GetValue(strName, iDefault);
				}
			}
			catch (Exception e)
			{
				DbgTrace.TraceError("Exception in GetRegistrySetting, err={0}", e.Message);
			}
			finally
			{
				if (rk != null) {
					rk.Close();
				}
			}
			return iVal;
		}
		/// <summary>
		/// Selects the first entry by alias only, without calling SetSelDeviceProps or saving.
		/// </summary>
		internal void AddTestData()
		{
			m_devices.Add(new Device { AliasName = "172.30.176.194", Address = "172.30.176.194" });
			m_devices.Add(new Device { AliasName = "172.30.176.195", Address = "172.30.176.195" });
			m_devices.Add(new Device { AliasName = "172.30.176.196", Address = "172.30.176.196" });
			m_strSelectedAlias = "172.30.176.194";
		} 
		#endregion
	}
}
