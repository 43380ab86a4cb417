namespace Quavolio.Net;
using System;
using System.IO;
using UnityEngine;


public static class Account
{
	/// <summary>
	/// Set on the first read of Id, so the command line and the file are consulted once per run.
	/// </summary>
	private static Guid? _id;

	///<summary>
	///This player's account id, kept on this device between runs.
	///Makes a fresh one the first time, -account none makes a guest's
	///(it never writes a file),
	///-account &lt;id&gt; lets another run stand as that player, it doesn't save itself.
	///</summary>
	public static Guid Id
	{
		get
		{
			if (_id is { } id)
			{
				return id;
			}
			string[] args = Environment.GetCommandLineArgs();
			int at = Array.IndexOf(args, "-account");
			if (at >= 0 && at + 1 < args.Length)
			{
				// "none" gives Guid.Empty; any other value must parse as a Guid, or Guid.Parse
				// throws.
				_id = args[at + 1] == "none" ? Guid.Empty : Guid.Parse(args[at + 1]);
			}
			else
			{
				_id = Kept();
			}
			return _id.Value;
		}
	}

	private static Guid Kept()
	{
		string file = Path.Combine(Application.persistentDataPath, "account.id");
		try
		{
			// An unparsable or empty id in the file counts as none, and a new one replaces it.
			if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out Guid id) && id != Guid.Empty)
			{
				return id;
			}
			id = Guid.NewGuid();
			File.WriteAllText(file, id.ToString());
			return id;
		}
		catch (IOException e)
		{
			Debug.LogWarning($"Couldn't read or keep the account id ({e.Message}), this session won't be kept");
			return Guid.Empty;
		}
	}

	///<summary>The id's 16 bytes, so it rides the packets.</summary>
	public static void Write(ref PacketWriter w)
	{
		foreach (byte b in Id.ToByteArray())
		{
			w.U8(b);
		}
	}
}
