/*
 * Holds one device's connection settings. Under the data contract only the four [DataMember]
 * properties are serialized. Password is internal and unmarked, so it stays in memory and is not
 * written to the saved list.
 */
using System.Runtime.Serialization;

namespace WelraRex
{
	[DataContract]
	class Device
	{
		#region PROPERTIES
		string m_strAliasName = "";
		string m_strAddress = "";
		int m_iPort;
		string m_strUser = "";
		string m_strPwd = "";
		#endregion

		internal Device()
		{
		}

		#region PROPERTY METHODS
		[DataMember]
		public string AliasName { get { return m_strAliasName; } set { m_strAliasName = value; } }
		[DataMember]
		public string Address { get { return m_strAddress; } set { m_strAddress = value; } }
		[DataMember]
		public int Port { get { return m_iPort; } set { m_iPort = value; } }
		[DataMember]
		public string User { get { return m_strUser; } set { m_strUser = value; } }
		internal string Password { get { return m_strPwd; } set { m_strPwd = value; } }
		#endregion
	}
}
