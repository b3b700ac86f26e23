using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Save files of the platform: JSON files in the persistent data folder. Each save first keeps
/// the previous file as "<name>.bak", which a load falls back to when the file is missing or
/// unreadable.
/// </summary>
public class PlatformData
{
	protected virtual string GetPath(string filename)
	{
		return Path.Combine(Application.persistentDataPath, filename);
	}

	public virtual void SaveJSON<T>(string filename, T data, Action<bool> onSaved)
	{
		bool saved;
		try
		{
			string path = GetPath(filename);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (File.Exists(path))
			{
				File.Copy(path, path + ".bak", true);
			}
			File.WriteAllText(path, JsonUtility.ToJson(data, true));
			saved = true;
		}
		catch (Exception exception)
		{
			Debug.LogError("PlatformData: could not save " + filename + ": " + exception.Message);
			saved = false;
		}
		onSaved?.Invoke(saved);
	}

	public virtual void LoadJSON<T>(string filename, Action<T> onLoaded)
	{
		string path = GetPath(filename);
		T data = Read<T>(path);
		if (data == null)
		{
			data = Read<T>(path + ".bak");
		}
		onLoaded?.Invoke(data);
	}

	static T Read<T>(string path)
	{
		if (!File.Exists(path))
		{
			return default(T);
		}
		try
		{
			return JsonUtility.FromJson<T>(File.ReadAllText(path));
		}
		catch (Exception exception)
		{
			Debug.LogError("PlatformData: could not read " + path + ": " + exception.Message);
			return default(T);
		}
	}

	public virtual bool FileExists(string filename)
	{
		return File.Exists(GetPath(filename));
	}

	public virtual void DeleteFile(string filename)
	{
		string path = GetPath(filename);
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}
}
