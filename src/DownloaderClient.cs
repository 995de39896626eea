/*
 * Downloads a file over HTTP to a local path, either blocking or in the background, with a proxy
 * built from stored credentials or from the system defaults. The background path keeps one
 * WebClient in a field, disposing and replacing it on each call, and attaches the caller's
 * handlers plus an internal progress handler. That handler copies each progress event's byte
 * counts and percentage into three fields under a shared lock, and the TotalBytes, BytesReceived
 * and Percent getters read them under the same lock for polling. Proxy user, password and domain
 * must be set before a download call, because each call reads them when it builds its client.
 */
using System;
using System.Net;
using Crestron.Net.Utils;
using System.ComponentModel;

namespace WelraRex
{
	internal class DownloaderClient
	{
		#region Constructor/Destructor

		/// <summary>
		/// Constructor
		/// </summary>
		public DownloaderClient()
		{
		}

		#endregion

		#region Properties

		///<summary>
		/// Proxy to use to download file
		///</summary>
		private string m_Proxy = string.Empty;
		///<summary>
		/// Proxy user to use to download file
		///</summary>
		private string m_ProxyUser = string.Empty;
		///<summary>
		/// Proxy password to use to download file
		///</summary>
		private string m_ProxyPassword = string.Empty;
		///<summary>
		/// Proxy domain to use to download file
		///</summary>
		private string m_ProxyDomain = string.Empty;

		/// <summary>
		/// Written only by the progress handler; they stay 0 until the first progress event of an
		/// async download, and the blocking download never changes them.
		/// </summary>
		private long m_TotalBytes = 0;
		private long m_BytesReceived = 0;
		private long m_Percent = 0;
		/// <summary>
		/// Lock shared by the progress handler and the three counter getters.
		/// </summary>
		private System.Object m_objSync = new System.Object();

		public long TotalBytes
		{
			get
			{
				lock (m_objSync)
				{
					return m_TotalBytes;
				}
			}
			set
			{
				m_TotalBytes = value;
			}
		}

		public long BytesReceived
		{
			get
			{
				lock (m_objSync)
				{
					return m_BytesReceived;
				}
			}
			set
			{
				m_BytesReceived = value;
			}
		}

		public long Percent
		{
			get
			{
				lock (m_objSync)
				{
					return m_Percent;
				}
			}
			set
			{
				m_Percent = value;
			}
		}

		private string m_FileName;

		/// <summary>
		/// Client of the latest async download, kept in a field so it outlives HttpDownload while
		/// the transfer runs; null until the first HttpDownload call.
		/// </summary>
		WebClient client = null;

		public string FileName
		{
			get
			{
				return m_FileName;
			}
			set
			{
				m_FileName = value;
			}
		}

		public WebClient webClient
		{
			get
			{
				return client;
			}
		}
		public string ProxyUser
		{
			get
			{
				return m_ProxyUser;
			}
			set
			{
				m_ProxyUser = value;
			}
		}
		public string ProxyPassword
		{
			get
			{
				return m_ProxyPassword;
			}
			set
			{
				m_ProxyPassword = value;
			}
		}
		public string ProxyDomain
		{
			get
			{
				return m_ProxyDomain;
			}
			set
			{
				m_ProxyDomain = value;
			}
		}
		#endregion

		#region Methods

		private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			DbgTrace.TraceAlways("File downloaded");

		}

		private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// All three writes happen inside one lock, so a getter waits until the whole event is
			// stored; e.g. an event reporting 500 of 2000 bytes at 25% stores 2000, 500 and 25.
			lock (m_objSync)
			{
				m_TotalBytes = e.TotalBytesToReceive;
				BytesReceived = e.BytesReceived;
				m_Percent = e.ProgressPercentage;

				DbgTrace.TraceInformation("Download progress: bytes  " + e.BytesReceived + " of " + 
					e.TotalBytesToReceive + "[" + e.ProgressPercentage + "%]");
			}
		}

		/// <summary>
		/// Download file from the Web using async call
		/// </summary>
		/// <param name="url">Root URL of the file</param>
		/// <param name="filename">File to download</param>
		/// <param name="localLocation">Location on the local machine to save the file</param>
		/// <returns>true if the download started; the outcome is reported through the completion handler</returns>
		public bool HttpDownload(string url, string filename, string localLocation, AsyncCompletedEventHandler asyncCompletedHandler, DownloadProgressChangedEventHandler downloadProgressChangedHandler)
		{
			bool bOk = false;
			try
			{
				DbgTrace.TraceAlways("Call HttpDownload " + url + " file " + filename);
				string fileToDownload = url + "/" + filename;
				m_FileName = filename;
				// The previous client is disposed before it is replaced, and its event
				// subscriptions go with it, so an earlier call's handlers are not carried over.
				if (client != null)
				{
					client.Dispose();
				}
				client = new WebClient();

				// With user, password and domain all empty, the system default proxy is rebuilt as
				// a new WebProxy with the default network credentials; if any of them is set,
				// explicit credentials go on the default proxy instead.
				if (m_ProxyUser == string.Empty && m_ProxyPassword == string.Empty && m_ProxyDomain == string.Empty)
				{
					WebProxy defaultProxy = WebProxy.GetDefaultProxy();
					defaultProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

					client.Proxy = new WebProxy(defaultProxy.Address, defaultProxy.BypassProxyOnLocal, defaultProxy.BypassList, defaultProxy.Credentials);
					DbgTrace.TraceAlways("Using default settings for download");
				}
				else
				{
					WebProxy defaultProxy = WebProxy.GetDefaultProxy();
					// An empty domain gives a credential without one, e.g. user "u" and password
					// "p" become NetworkCredential("u", "p").
					if (m_ProxyDomain == string.Empty)
					{
						defaultProxy.Credentials = new NetworkCredential(m_ProxyUser, m_ProxyPassword);
					}
					else
					{
						defaultProxy.Credentials = new NetworkCredential(m_ProxyUser, m_ProxyPassword, m_ProxyDomain);
					}

					client.Proxy = defaultProxy;
					DbgTrace.TraceAlways("Using Credential [" + m_ProxyUser + "] for download");
				}
				// A malformed joined address throws UriFormatException here, which is caught below
				// so the method returns false.
				Uri uri = new Uri(fileToDownload);

				// respond to the streaming progress when content length is known
				if (asyncCompletedHandler != null)
				{
					// The caller's handlers are subscribed before the internal one, so on each
					// progress event the caller's handler runs first and reading Percent there
					// gives the previous event's value.
					client.DownloadFileCompleted += asyncCompletedHandler;
				}
				if (downloadProgressChangedHandler != null)
				{
					client.DownloadProgressChanged += downloadProgressChangedHandler;
				}
				client.DownloadProgressChanged += DownloadProgressChanged;
				// Returns as soon as the download is started, so bOk only reports that it began.
				client.DownloadFileAsync(uri, localLocation);
				bOk = true;
			}
			catch (WebException ex)
			{
				DbgTrace.TraceError(ex.Message);
			}
			catch (NotSupportedException ex)
			{
				DbgTrace.TraceError(ex.Message);
			}
			catch (UriFormatException ex)
			{
				DbgTrace.TraceError(ex.Message);
			}

			return bOk;
		}

		/// <summary>
		/// Download file from the Web
		/// </summary>
		/// <param name="url">Root URL of the file</param>
		/// <param name="filename">File to download</param>
		/// <param name="localLocation">Location on the local machine to save the file</param>
		/// <returns>true if successfull</returns>
		public bool HttpSyncDownload(string url, string filename, string localLocation)
		{
			bool bOk = false;
			// Local client, separate from the client field, so an async download in progress is
			// neither replaced nor disposed and the progress counters stay untouched.
			WebClient webClient = null;
			try
			{
				DbgTrace.TraceAlways("Call HttpDownload " + url + " file " + filename);
				string fileToDownload = url + "/" + filename;
				m_FileName = filename;
				webClient = new WebClient();

				if (m_ProxyUser == string.Empty && m_ProxyPassword == string.Empty && m_ProxyDomain == string.Empty)
				{
					WebProxy defaultProxy = WebProxy.GetDefaultProxy();
					defaultProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

					webClient.Proxy = new WebProxy(defaultProxy.Address, defaultProxy.BypassProxyOnLocal, defaultProxy.BypassList, defaultProxy.Credentials);
					DbgTrace.TraceAlways("Using default settings for download");
				}
				else
				{
					WebProxy defaultProxy = WebProxy.GetDefaultProxy();
					if (m_ProxyDomain == string.Empty)
					{
						defaultProxy.Credentials = new NetworkCredential(m_ProxyUser, m_ProxyPassword);
					}
					else
					{
						defaultProxy.Credentials = new NetworkCredential(m_ProxyUser, m_ProxyPassword, m_ProxyDomain);
					}

					webClient.Proxy = defaultProxy;
					DbgTrace.TraceAlways("Using Credential [" + m_ProxyUser + "] for download");
				}
				Uri uri = new Uri(fileToDownload);

				// Blocks until the file has been written to localLocation or an exception is
				// thrown.
				webClient.DownloadFile(uri, localLocation);
				bOk = true;
			}
			catch (WebException ex)
			{
				DbgTrace.TraceError(ex.Message);
			}
			catch (NotSupportedException ex)
			{
				DbgTrace.TraceError(ex.Message);
			}
			catch (UriFormatException ex)
			{
				DbgTrace.TraceError(ex.Message);
			}
			finally
			{
				// Runs on every path, including after a caught exception, so the client is always
				// disposed before returning.
				if (webClient != null)
				{
					webClient.Dispose();
				}
			}

			return bOk;
		}
		#endregion

		#region Helper functions
		/// <summary>
		/// set the proxy of WebReqeust class
		/// </summary>
		private static void SetProxy()
		{
			WebProxy defaultProxy = WebProxy.GetDefaultProxy();
			if (defaultProxy.Address != null)
			{
				// this will set the default credential
				defaultProxy.Credentials = CredentialCache.DefaultNetworkCredentials;

				WebRequest.DefaultWebProxy = new WebProxy(defaultProxy.Address, defaultProxy.BypassProxyOnLocal, defaultProxy.BypassList, defaultProxy.Credentials);
			}
		}
		#endregion
	}
}
