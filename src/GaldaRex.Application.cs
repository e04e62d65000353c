/*
 * Prepares Windows credentials for a remote desktop session and an SMB share, and supplies small
 * WinForms helpers and two password dialogs. For RDP, PrepareRdp saves any existing generic
 * credentials for the host's two TERMSRV targets into a DPAPI-encrypted backup file, writes the
 * profile's username and password in their place, and returns the backup path. CleanupRdpLater or
 * CleanupRdpNow later delete those entries and restore the backup, and RecoverPendingRdpBackups
 * restores any backup files still left in the folder. For SMB, DisconnectSmbServer force-cancels
 * existing connections to a server, EnsureSmbReachable checks TCP port 445, and ConnectSmb adds a
 * temporary connection to the share root with the profile's credentials.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PelmeVia.Licensing;
namespace GaldaRex
{
	/// <summary>
	/// Thrown by ConnectSmb only for result 1219, so callers can catch this case apart from the
	/// InvalidOperationException and Win32Exception thrown for other results.
	/// </summary>
	public sealed class SmbCredentialConflictException : Exception
	{
		public SmbCredentialConflictException() : base("Windows уже использует другое имя пользователя для этого SMB-сервера.") { }
	}

	/// <summary>
	/// Keeps no state of its own beyond constants and the backup entropy; all state lives in
	/// Credential Manager, in the current network connections and in backup files under
	/// BackupFolder.
	/// </summary>
	internal static class CredentialService
	{
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool CredWrite(ref NativeCredential credential, uint flags);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool CredDelete(string target, uint type, uint flags);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

		[DllImport("advapi32.dll")]
		private static extern void CredFree(IntPtr buffer);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetAddConnection2(ref NetResource resource, string password, string username, int flags);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetOpenEnum(int scope, int type, int usage, IntPtr resource, out IntPtr enumeration);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetEnumResource(IntPtr enumeration, ref int count, IntPtr buffer, ref int bufferSize);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetCloseEnum(IntPtr enumeration);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		private static extern int WNetCancelConnection2(string name, int flags, bool force);

		/// <summary>
		/// Every read, write and delete here uses this type, so the TERMSRV/ entries are handled as
		/// generic credentials.
		/// </summary>
		private const uint CredTypeGeneric = 1;
		/// <summary>
		/// WriteCredential stores entries with session persistence, so they do not outlive the
		/// logon session even if cleanup never runs.
		/// </summary>
		private const uint CredPersistSession = 1;
		private const int ResourceTypeDisk = 1;
		/// <summary>
		/// Keeps the connection made by ConnectSmb from being remembered for later logons.
		/// </summary>
		private const int ConnectTemporary = 4;
		private const int ResourceConnected = 1;
		/// <summary>
		/// Returned by WNetEnumResource when the buffer is too small; the required size comes back
		/// in the size argument.
		/// </summary>
		private const int ErrorMoreData = 234;
		private const int ErrorNoMoreItems = 259;

		/// <summary>
		/// Returns null without touching Credential Manager when no RDP username is set. Otherwise
		/// it returns the backup path, which must be handed to CleanupRdpLater or CleanupRdpNow.
		/// For host "srv" and port 3390 it writes TERMSRV/srv and TERMSRV/srv:3390.
		/// </summary>
		public static string PrepareRdp(ConnectionProfile profile)
		{
			if (string.IsNullOrWhiteSpace(profile.RdpUsername)) return null;
			string legacy = RdpTarget(profile.Host);
			string withPort = RdpTarget(profile.Host + ":" + profile.RdpPort);
			// The backup is taken before any write, so a failed write always has a copy of the
			// previous entries to go back to.
			string backup = CreateCredentialBackup(new[] { legacy, withPort });
			try
			{
				WriteCredential(legacy, profile.RdpUsername, profile.RdpPassword);
				WriteCredential(withPort, profile.RdpUsername, profile.RdpPassword);
				return backup;
			}
			catch
			{
				// Either write may have failed, so both targets are deleted, because the first one
				// may already hold the new password. The originals are then restored before the
				// exception is rethrown.
				DeleteCredential(legacy);
				DeleteCredential(withPort);
				RestoreCredentialBackup(backup);
				throw;
			}
		}

		/// <summary>
		/// Starts a hidden copy of this executable with "--cleanup-rdp host port backupPath".
		/// Quotes are stripped from the host and the path so they cannot end the quoted arguments
		/// early. Only these values go on the command line; the password stays in Credential
		/// Manager and in the encrypted backup. If the process cannot be started, cleanup runs at
		/// once in this process.
		/// </summary>
		public static void CleanupRdpLater(ConnectionProfile profile, string backupPath)
		{
			try
			{
				Process.Start(new ProcessStartInfo
				{
					FileName = Process.GetCurrentProcess().MainModule.FileName,
					Arguments = "--cleanup-rdp \"" + profile.Host.Replace("\"", "") + "\" " + profile.RdpPort +
						" \"" + backupPath.Replace("\"", "") + "\"",
					UseShellExecute = false,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden
				});
			}
			catch { CleanupRdpNow(profile, backupPath); }
		}

		/// <summary>
		/// Does the same deletes and restore as CleanupRdpNow after a 20 second wait, but takes
		/// plain host, port and path values instead of a profile.
		/// </summary>
		public static void RunRdpCleanupHelper(string host, int port, string backupPath)
		{
			// Ждём завершения и отключения RdpClient. Учётные данные восстанавливаются
			// без каких-либо пользовательских данных в командной строке.
			Thread.Sleep(20000);
			DeleteCredential(RdpTarget(host));
			DeleteCredential(RdpTarget(host + ":" + port));
			RestoreCredentialBackup(backupPath);
		}

		/// <summary>
		/// Deletes both targets before restoring. A target that had a previous credential gets it
		/// back from the backup, and one that had none stays removed.
		/// </summary>
		public static void CleanupRdpNow(ConnectionProfile profile, string backupPath)
		{
			DeleteCredential(RdpTarget(profile.Host));
			DeleteCredential(RdpTarget(profile.Host + ":" + profile.RdpPort));
			RestoreCredentialBackup(backupPath);
		}

		/// <summary>
		/// Does nothing when SmbUsername is blank. It connects to the share root rather than the
		/// full path, so "\\srv\share\dir" connects "\\srv\share". LocalName is null, so no drive
		/// letter is mapped.
		/// </summary>
		public static void ConnectSmb(ConnectionProfile profile)
		{
			if (string.IsNullOrWhiteSpace(profile.SmbUsername)) return;
			NetResource resource = new NetResource
			{
				Scope = 0,
				Type = ResourceTypeDisk,
				DisplayType = 0,
				Usage = 0,
				LocalName = null,
				RemoteName = GetShareRoot(profile.SmbPath),
				Comment = null,
				Provider = null
			};
			int result = WNetAddConnection2(ref resource, profile.SmbPassword, profile.SmbUsername, ConnectTemporary);
			// Known result codes become specific messages; any other non-zero code becomes a
			// Win32Exception that carries the code.
			if (result == 1219) throw new SmbCredentialConflictException();
			if (result == 1203) throw new InvalidOperationException("Windows не может обработать сетевой путь (ошибка 0x800704b3). Проверьте имя общей папки и состояние службы «Рабочая станция» (LanmanWorkstation).");
			if (result == 53) throw new InvalidOperationException("SMB-сервер или сетевой путь не найден. Проверьте адрес и правила MikroTik.");
			if (result == 67) throw new InvalidOperationException("На SMB-сервере не найдена указанная общая папка. Проверьте имя ресурса после адреса сервера.");
			if (result == 86 || result == 1326) throw new InvalidOperationException("SMB-сервер отклонил имя пользователя или пароль.");
			if (result == 5) throw new InvalidOperationException("SMB-сервер отказал в доступе к общей папке для указанного пользователя.");
			if (result != 0) throw new Win32Exception(result, "Не удалось выполнить вход в общую папку.");
		}

		/// <summary>
		/// Collects every connected disk resource on the same server as path, adds the path's share
		/// root and the server's IPC$ share, and force-cancels each one. Result 2250 is ignored;
		/// any other failure throws and leaves the remaining names connected.
		/// </summary>
		public static void DisconnectSmbServer(string path)
		{
			string server = GetServer(path);
			HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			IntPtr enumeration;
			int openResult = WNetOpenEnum(ResourceConnected, ResourceTypeDisk, 0, IntPtr.Zero, out enumeration);
			if (openResult == 0)
			{
				try
				{
					// Starts with a 64 KB buffer. On ErrorMoreData the buffer grows to the size
					// the call reported, and the same call is repeated.
					int bufferSize = 65536;
					IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
					try
					{
						while (true)
						{
							// A count of -1 asks for as many entries as fit; after the call, count
							// holds the number actually returned.
							int count = -1;
							int size = bufferSize;
							int result = WNetEnumResource(enumeration, ref count, buffer, ref size);
							if (result == ErrorNoMoreItems) break;
							if (result == ErrorMoreData)
							{
								buffer = Marshal.ReAllocHGlobal(buffer, (IntPtr)size);
								bufferSize = size;
								continue;
							}
							if (result != 0) throw new Win32Exception(result, "Не удалось получить список текущих SMB-подключений.");
							// Entries sit back to back at the start of the buffer, so each one is
							// found by stepping Marshal.SizeOf(NetResource) bytes. PtrToStructure
							// copies each RemoteName out before the buffer is reused.
							int itemSize = Marshal.SizeOf(typeof(NetResource));
							IntPtr item = buffer;
							for (int i = 0; i < count; i++)
							{
								NetResource resource = (NetResource)Marshal.PtrToStructure(item, typeof(NetResource));
								if (!string.IsNullOrWhiteSpace(resource.RemoteName) && IsSameServer(resource.RemoteName, server))
								{
									roots.Add(resource.RemoteName);
								}
								item = IntPtr.Add(item, itemSize);
							}
						}
					}
					finally
					{
						// ReAllocHGlobal results are written back to buffer, so this frees the
						// current block.
						Marshal.FreeHGlobal(buffer);
					}
				}
				finally
				{
					WNetCloseEnum(enumeration);
				}
			}
			// These two names are added even when enumeration failed or did not list them. The
			// case-insensitive set keeps any name from being cancelled twice.
			roots.Add(GetShareRoot(path));
			roots.Add("\\\\" + server + "\\IPC$");
			foreach (string root in roots)
			{
				int result = WNetCancelConnection2(root, 0, true);
				if (result != 0 && result != 2250)
					throw new Win32Exception(result, "Не удалось отключить прежнее SMB-подключение.");
			}
			Thread.Sleep(300);
		}

		/// <summary>
		/// Only UNC paths can match, and the host is compared without regard to case, so
		/// "\\SRV\share" matches server "srv".
		/// </summary>
		private static bool IsSameServer(string path, string server)
		{
			if (!path.StartsWith("\\\\")) return false;
			string trimmed = path.TrimStart('\\');
			string host = trimmed.Split('\\')[0];
			return string.Equals(host, server, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Clamps the wait to 1–10 seconds: 500 becomes 1000 and 30000 becomes 10000. A timeout and
		/// a refused connection give different messages. The client is disposed at once, so the
		/// test connection is closed.
		/// </summary>
		public static void EnsureSmbReachable(string path, int timeoutMs)
		{
			string server = GetServer(path);
			using (TcpClient client = new TcpClient())
			{
				IAsyncResult pending = client.BeginConnect(server, 445, null, null);
				int waitMs = Math.Max(1000, Math.Min(10000, timeoutMs));
				if (!pending.AsyncWaitHandle.WaitOne(waitMs))
					throw new InvalidOperationException("SMB-сервер не отвечает на TCP-порту 445 после port knocking. Обратитесь к администратору.");
				try { client.EndConnect(pending); }
				catch (SocketException) { throw new InvalidOperationException("TCP-порт 445 на SMB-сервере недоступен после port knocking. Обратитесь к администратору."); }
			}
		}

		/// <summary>
		/// Expects at least "\\server\share". Trailing backslashes are trimmed, the first two
		/// characters skipped, and the first two segments kept: "\\srv\share\dir\" gives
		/// "\\srv\share". A path with no share segment makes parts[1] throw.
		/// </summary>
		private static string GetShareRoot(string path)
		{
			string trimmed = path.TrimEnd('\\');
			string[] parts = trimmed.Substring(2).Split('\\');
			return "\\\\" + parts[0] + "\\" + parts[1];
		}

		/// <summary>
		/// Strips any leading backslashes and returns the first segment: "\\srv\share" gives "srv".
		/// Unlike IsSameServer, it does not require the UNC prefix.
		/// </summary>
		private static string GetServer(string path)
		{
			string trimmed = path.TrimStart('\\');
			return trimmed.Split('\\')[0];
		}

		/// <summary>
		/// "srv:3390" becomes "TERMSRV/srv:3390".
		/// </summary>
		private static string RdpTarget(string target)
		{
			return "TERMSRV/" + target;
		}

		/// <summary>
		/// Passed to both Protect and Unprotect; changing it makes every existing backup file
		/// unreadable.
		/// </summary>
		private static readonly byte[] BackupEntropy = Encoding.UTF8.GetBytes("GaldaRex.RdpCredentialBackup.v1");

		/// <summary>
		/// Saved state of one credential target. Exists is false when no credential was stored.
		/// Blob is an empty array rather than null in that case, so its Length can always be used.
		/// </summary>
		private sealed class CredentialSnapshot
		{
			public string Target;
			public bool Exists;
			public uint Flags;
			public uint Persist;
			public string Username;
			public string Comment;
			public string TargetAlias;
			public byte[] Blob;

			public void Clear()
			{
				if (Blob != null) Array.Clear(Blob, 0, Blob.Length);
			}
		}

		/// <summary>
		/// Writes version 1 and the count, then for each target its name and Exists flag. Only for
		/// existing entries does it then write flags, persistence, username, comment and alias
		/// (null written as empty), followed by the blob length and bytes. The result is encrypted
		/// for the current user, and the plaintext and blobs are zeroed. The file gets a random
		/// GUID name.
		/// </summary>
		private static string CreateCredentialBackup(string[] targets)
		{
			List<CredentialSnapshot> snapshots = new List<CredentialSnapshot>();
			foreach (string target in targets) snapshots.Add(ReadCredential(target));
			byte[] plain;
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
			{
				writer.Write(1);
				writer.Write(snapshots.Count);
				foreach (CredentialSnapshot snapshot in snapshots)
				{
					writer.Write(snapshot.Target);
					writer.Write(snapshot.Exists);
					if (snapshot.Exists)
					{
						writer.Write(snapshot.Flags);
						writer.Write(snapshot.Persist);
						writer.Write(snapshot.Username ?? "");
						writer.Write(snapshot.Comment ?? "");
						writer.Write(snapshot.TargetAlias ?? "");
						writer.Write(snapshot.Blob.Length);
						writer.Write(snapshot.Blob);
					}
				}
				writer.Flush();
				plain = stream.ToArray();
			}
			byte[] encrypted = ProtectedData.Protect(plain, BackupEntropy, DataProtectionScope.CurrentUser);
			Array.Clear(plain, 0, plain.Length);
			foreach (CredentialSnapshot snapshot in snapshots) snapshot.Clear();
			string folder = BackupFolder();
			Directory.CreateDirectory(folder);
			string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".dat");
			File.WriteAllBytes(path, encrypted);
			// Reads the new file back at once, so a backup that cannot be decrypted or parsed
			// throws before PrepareRdp overwrites any credential.
			List<CredentialSnapshot> verify = ReadCredentialBackup(path);
			foreach (CredentialSnapshot snapshot in verify) snapshot.Clear();
			return path;
		}

		/// <summary>
		/// Error 1168 gives a snapshot with Exists false; any other error throws, which stops
		/// PrepareRdp before any write. The blob is copied out before CredFree releases the native
		/// buffer.
		/// </summary>
		private static CredentialSnapshot ReadCredential(string target)
		{
			IntPtr credential;
			if (!CredRead(target, CredTypeGeneric, 0, out credential))
			{
				int error = Marshal.GetLastWin32Error();
				if (error == 1168) return new CredentialSnapshot { Target = target, Exists = false, Blob = new byte[0] };
				throw new Win32Exception(error, "Не удалось создать резервную копию сохранённых учётных данных RDP.");
			}
			try
			{
				NativeCredential native = (NativeCredential)Marshal.PtrToStructure(credential, typeof(NativeCredential));
				byte[] blob = new byte[(int)native.CredentialBlobSize];
				if (blob.Length > 0) Marshal.Copy(native.CredentialBlob, blob, 0, blob.Length);
				return new CredentialSnapshot
				{
					Target = target, Exists = true, Flags = native.Flags, Persist = native.Persist,
					Username = native.UserName, Comment = native.Comment, TargetAlias = native.TargetAlias, Blob = blob
				};
			}
			finally
			{
				CredFree(credential);
			}
		}

		/// <summary>
		/// Rejects any version other than 1, a count outside 0–10, a blob length outside 0–65536,
		/// or a blob cut short. The decrypted plaintext is zeroed in finally, even when parsing
		/// throws. Restored string fields are empty strings where null was saved.
		/// </summary>
		private static List<CredentialSnapshot> ReadCredentialBackup(string path)
		{
			byte[] encrypted = File.ReadAllBytes(path);
			byte[] plain = ProtectedData.Unprotect(encrypted, BackupEntropy, DataProtectionScope.CurrentUser);
			try
			{
				List<CredentialSnapshot> snapshots = new List<CredentialSnapshot>();
				using (MemoryStream stream = new MemoryStream(plain, false))
				using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
				{
					int version = reader.ReadInt32();
					if (version != 1) throw new InvalidDataException("Неизвестная версия резервной копии RDP.");
					int count = reader.ReadInt32();
					if (count < 0 || count > 10) throw new InvalidDataException("Повреждена резервная копия RDP.");
					for (int i = 0; i < count; i++)
					{
						CredentialSnapshot snapshot = new CredentialSnapshot();
						snapshot.Target = reader.ReadString();
						snapshot.Exists = reader.ReadBoolean();
						snapshot.Blob = new byte[0];
						if (snapshot.Exists)
						{
							snapshot.Flags = reader.ReadUInt32();
							snapshot.Persist = reader.ReadUInt32();
							snapshot.Username = reader.ReadString();
							snapshot.Comment = reader.ReadString();
							snapshot.TargetAlias = reader.ReadString();
							int length = reader.ReadInt32();
							if (length < 0 || length > 64 * 1024) throw new InvalidDataException("Повреждена резервная копия RDP.");
							snapshot.Blob = reader.ReadBytes(length);
							if (snapshot.Blob.Length != length) throw new EndOfStreamException();
						}
						snapshots.Add(snapshot);
					}
				}
				return snapshots;
			}
			finally
			{
				Array.Clear(plain, 0, plain.Length);
			}
		}

		/// <summary>
		/// A blank or missing path does nothing. The file is deleted only after every snapshot has
		/// been written back or deleted. If any step throws, the file stays for
		/// RecoverPendingRdpBackups to retry, and errors from the delete itself are ignored.
		/// </summary>
		private static void RestoreCredentialBackup(string path)
		{
			if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
			List<CredentialSnapshot> snapshots = null;
			bool deleteBackup = false;
			try
			{
				snapshots = ReadCredentialBackup(path);
				foreach (CredentialSnapshot snapshot in snapshots)
				{
					if (snapshot.Exists) WriteRawCredential(snapshot);
					else DeleteCredential(snapshot.Target);
				}
				deleteBackup = true;
			}
			finally
			{
				if (snapshots != null) foreach (CredentialSnapshot snapshot in snapshots) snapshot.Clear();
				if (deleteBackup) { try { File.Delete(path); } catch { } }
			}
		}

		/// <summary>
		/// Tries every .dat file in the folder. A file that fails is skipped and left in place, and
		/// the remaining files are still processed.
		/// </summary>
		public static void RecoverPendingRdpBackups()
		{
			string folder = BackupFolder();
			if (!Directory.Exists(folder)) return;
			foreach (string file in Directory.GetFiles(folder, "*.dat"))
			{
				try { RestoreCredentialBackup(file); }
				catch { /* битая резервная копия не вводит новые учётные данные */ }
			}
		}

		/// <summary>
		/// A per-user folder, matching the CurrentUser scope used to encrypt the backups.
		/// </summary>
		private static string BackupFolder()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaRex", "credential-backups");
		}

		/// <summary>
		/// Restores the saved flags, persistence, comment, alias and username as well as the blob,
		/// always with the generic type. The native copy of the blob is zeroed before it is freed.
		/// </summary>
		private static void WriteRawCredential(CredentialSnapshot snapshot)
		{
			IntPtr blob = Marshal.AllocCoTaskMem(snapshot.Blob.Length);
			try
			{
				if (snapshot.Blob.Length > 0) Marshal.Copy(snapshot.Blob, 0, blob, snapshot.Blob.Length);
				NativeCredential credential = new NativeCredential
				{
					Flags = snapshot.Flags, Type = CredTypeGeneric, TargetName = snapshot.Target,
					Comment = snapshot.Comment, CredentialBlobSize = (uint)snapshot.Blob.Length,
					CredentialBlob = blob, Persist = snapshot.Persist, TargetAlias = snapshot.TargetAlias,
					UserName = snapshot.Username
				};
				if (!CredWrite(ref credential, 0))
					throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось восстановить сохранённые учётные данные RDP.");
			}
			finally
			{
				for (int i = 0; i < snapshot.Blob.Length; i++) Marshal.WriteByte(blob, i, 0);
				Marshal.FreeCoTaskMem(blob);
			}
		}

		/// <summary>
		/// The password is encoded as UTF-16 without a terminator, and a null password gives an
		/// empty blob. Both the managed and the native copy are zeroed in finally, whether or not
		/// CredWrite succeeds.
		/// </summary>
		private static void WriteCredential(string target, string username, string password)
		{
			byte[] bytes = Encoding.Unicode.GetBytes(password ?? "");
			IntPtr blob = Marshal.AllocCoTaskMem(bytes.Length);
			try
			{
				if (bytes.Length > 0) Marshal.Copy(bytes, 0, blob, bytes.Length);
				NativeCredential credential = new NativeCredential
				{
					Type = CredTypeGeneric,
					TargetName = target,
					CredentialBlobSize = (uint)bytes.Length,
					CredentialBlob = blob,
					Persist = CredPersistSession,
					UserName = username
				};
				if (!CredWrite(ref credential, 0))
					throw new Win32Exception(Marshal.GetLastWin32Error(), "Не удалось передать учётные данные RDP в Windows Credential Manager.");
			}
			finally
			{
				for (int i = 0; i < bytes.Length; i++) { bytes[i] = 0; Marshal.WriteByte(blob, i, 0); }
				Marshal.FreeCoTaskMem(blob);
			}
		}

		/// <summary>
		/// The result is ignored, so deleting a target that does not exist is not an error.
		/// </summary>
		private static void DeleteCredential(string target)
		{
			CredDelete(target, CredTypeGeneric, 0);
		}

		/// <summary>
		/// Field order follows the Win32 CREDENTIALW layout. Reordering the fields breaks both
		/// CredRead and CredWrite marshaling.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct NativeCredential
		{
			public uint Flags;
			public uint Type;
			[MarshalAs(UnmanagedType.LPWStr)] public string TargetName;
			[MarshalAs(UnmanagedType.LPWStr)] public string Comment;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
			public uint CredentialBlobSize;
			public IntPtr CredentialBlob;
			public uint Persist;
			public uint AttributeCount;
			public IntPtr Attributes;
			[MarshalAs(UnmanagedType.LPWStr)] public string TargetAlias;
			[MarshalAs(UnmanagedType.LPWStr)] public string UserName;
		}

		/// <summary>
		/// Follows the NETRESOURCEW layout. DisconnectSmbServer relies on its marshaled size to
		/// step through the enumeration buffer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct NetResource
		{
			public int Scope;
			public int Type;
			public int DisplayType;
			public int Usage;
			[MarshalAs(UnmanagedType.LPWStr)] public string LocalName;
			[MarshalAs(UnmanagedType.LPWStr)] public string RemoteName;
			[MarshalAs(UnmanagedType.LPWStr)] public string Comment;
			[MarshalAs(UnmanagedType.LPWStr)] public string Provider;
		}
	}

	internal static class Brand
	{
		/// <summary>
		/// Returns null when the embedded resource is absent.
		/// </summary>
		public static Image LoadLogo()
		{
			Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("GaldaRex.logo.png");
			if (stream != null) return Image.FromStream(stream);
			return null;
		}

		/// <summary>
		/// Returns null on any failure, so Style can skip setting the icon.
		/// </summary>
		public static Icon LoadIcon()
		{
			try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
			catch { return null; }
		}
	}

	internal static class Ui
	{
		/// <summary>
		/// The label is placed 4 px below y so it lines up with a TextBox placed at the same y in
		/// the dialogs.
		/// </summary>
		public static Label Label(string text, int x, int y, int width)
		{
			return new Label { Text = LanguageManager.T(text), Left = x, Top = y + 4, Width = width, AutoSize = false };
		}

		/// <summary>
		/// Height is fixed at 32 px. A null click adds no handler.
		/// </summary>
		public static Button Button(string text, int x, int y, int width, EventHandler click)
		{
			Button button = new Button { Text = LanguageManager.T(text), Left = x, Top = y, Width = width, Height = 32 };
			if (click != null) button.Click += click;
			return button;
		}

		/// <summary>
		/// Gives every dialog a fixed, non-resizable, centered look. The icon is set only when
		/// LoadIcon found one.
		/// </summary>
		public static void Style(Form form)
		{
			form.Font = new Font("Segoe UI", 9F);
			form.StartPosition = FormStartPosition.CenterScreen;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MaximizeBox = false;
			form.MinimizeBox = false;
			form.BackColor = Color.White;
			Icon icon = Brand.LoadIcon();
			if (icon != null) form.Icon = icon;
		}
	}

	/// <summary>
	/// In setup mode it adds a confirmation field and requires at least 10 characters; in login
	/// mode only a non-empty password is needed. Callers read Password once DialogResult is OK.
	/// </summary>
	public sealed class PasswordDialog : Form
	{
		private readonly TextBox _password;
		private readonly TextBox _confirm;
		private readonly bool _setup;
		public string Password { get { return _password.Text; } }

		public PasswordDialog(bool setup)
		{
			_setup = setup;
			Text = setup ? "Первичная настройка администратора" : "Вход администратора";
			// The extra 60 px in setup mode holds the explanatory label and the confirmation row.
			ClientSize = new Size(440, setup ? 210 : 150);
			Ui.Style(this);
			int y = 20;
			if (setup)
			{
				Controls.Add(new Label { Text = "Создайте пароль администратора (не менее 10 символов).\r\nОн будет храниться как стойкий salted-hash.", Left = 20, Top = y, Width = 400, Height = 42 });
				y += 52;
			}
			Controls.Add(Ui.Label("Пароль:", 20, y, 100));
			_password = new TextBox { Left = 125, Top = y, Width = 285, UseSystemPasswordChar = true };
			Controls.Add(_password); y += 34;
			if (setup)
			{
				Controls.Add(Ui.Label("Повторите:", 20, y, 100));
				_confirm = new TextBox { Left = 125, Top = y, Width = 285, UseSystemPasswordChar = true };
				Controls.Add(_confirm); y += 42;
			}
			else _confirm = null;
			Button ok = Ui.Button(setup ? "Создать" : "Войти", 230, y, 85, OnOk);
			Button cancel = Ui.Button("Отмена", 325, y, 85, new EventHandler(delegate { DialogResult = DialogResult.Cancel; }));
			Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
		}

		/// <summary>
		/// Checks run in order, and the first failure shows a message and returns without setting
		/// DialogResult, so the dialog stays open.
		/// </summary>
		private void OnOk(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(_password.Text)) { MessageBox.Show(LanguageManager.Translate("Введите пароль.")); return; }
			if (_setup && _password.Text.Length < 10) { MessageBox.Show(LanguageManager.Translate("Пароль должен содержать не менее 10 символов.")); return; }
			if (_setup && _password.Text != _confirm.Text) { MessageBox.Show(LanguageManager.Translate("Пароли не совпадают.")); return; }
			DialogResult = DialogResult.OK;
		}
	}

	/// <summary>
	/// Export mode asks for a profile name, a password of at least 10 characters and its
	/// confirmation. Import mode asks only for a non-empty password, and ProfileName is then null.
	/// </summary>
	public sealed class ProfilePackageDialog : Form
	{
		private readonly bool _export;
		private readonly TextBox _profileName;
		private readonly TextBox _password;
		private readonly TextBox _confirm;
		public string ProfileName { get { return _profileName == null ? null : _profileName.Text.Trim(); } }
		public string Password { get { return _password.Text; } }

		public ProfilePackageDialog(bool export, string defaultName)
		{
			_export = export;
			Text = export ? "Защита экспортируемого профиля" : "Открытие профиля GaldaRex";
			ClientSize = new Size(470, export ? 235 : 155);
			Ui.Style(this);
			int y = 20;
			if (export)
			{
				Controls.Add(new Label { Text = "Имя будет показано пользователю после импорта.", Left = 20, Top = y, Width = 420, Height = 24, ForeColor = Color.DimGray }); y += 30;
				Controls.Add(Ui.Label("Имя профиля:", 20, y, 125));
				_profileName = new TextBox { Left = 150, Top = y, Width = 290, Text = defaultName ?? "" };
				Controls.Add(_profileName); y += 38;
			}
			else _profileName = null;
			Controls.Add(Ui.Label("Пароль файла:", 20, y, 125));
			_password = new TextBox { Left = 150, Top = y, Width = 290, UseSystemPasswordChar = true };
			Controls.Add(_password); y += 38;
			if (export)
			{
				Controls.Add(Ui.Label("Повторите пароль:", 20, y, 125));
				_confirm = new TextBox { Left = 150, Top = y, Width = 290, UseSystemPasswordChar = true };
				Controls.Add(_confirm); y += 45;
			}
			else _confirm = null;
			Button ok = Ui.Button(export ? "Продолжить" : "Открыть", 250, y, 90, OnOk);
			Button cancel = Ui.Button("Отмена", 350, y, 90, new EventHandler(delegate { DialogResult = DialogResult.Cancel; }));
			Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
		}

		/// <summary>
		/// The name is checked after trimming, so a name of only spaces is rejected, while one with
		/// 200 characters plus surrounding spaces is accepted.
		/// </summary>
		private void OnOk(object sender, EventArgs e)
		{
			if (_export && (string.IsNullOrWhiteSpace(_profileName.Text) || _profileName.Text.Trim().Length > 200)) { MessageBox.Show(LanguageManager.Translate("Введите имя профиля длиной до 200 символов.")); return; }
			if (string.IsNullOrEmpty(_password.Text)) { MessageBox.Show(LanguageManager.Translate("Введите пароль файла профиля.")); return; }
			if (_export && _password.Text.Length < 10) { MessageBox.Show(LanguageManager.Translate("Пароль файла должен содержать не менее 10 символов.")); return; }
			if (_export && _password.Text != _confirm.Text) { MessageBox.Show(LanguageManager.Translate("Пароли не совпадают.")); return; }
			DialogResult = DialogResult.OK;
		}
	}
}
