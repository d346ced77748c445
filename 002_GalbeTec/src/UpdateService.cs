/*
 * Keeps downloadable resource packs current. The manifest comes from a per-platform or
 * environment-given URL, and Pending compares it with the installed.json record. DownloadAsync
 * fetches, resumes and verifies a pack and records its version. MountInstalled or Mount then load
 * packs so that their files replace bundled ones. The record is reread before each write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HttpClient = System.Net.Http.HttpClient;

/// <summary>
/// One downloadable resource pack listed in the update manifest.
/// </summary>
public sealed class UpdatePack
{
	public string Id { get; set; } = "";
	public int Version { get; set; }
	public string Url { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public long Size { get; set; }
	public bool Required { get; set; } = true;
}

public sealed class UpdateManifest
{
	public int Format { get; set; } = 1;
	public int MinBuild { get; set; } = 1;
	public List<UpdatePack> Packs { get; set; } = new();
}

public sealed class InstalledPacks
{
	public Dictionary<string, int> Versions { get; set; } = new();
}

public static class UpdateService
{
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
	public const int AppBuild = 1;
	/// <summary>Standardadresse der Update-Liste.</summary>
	public const string DefaultManifestUrl = "https://updates.example/updates/manifest.json";
	const string Folder = "user://updates/";
	const string InstalledFile = "user://updates/installed.json";

	/// <summary>Eigene Update-Liste für Android.</summary>
	public const string AndroidManifestUrl = "https://updates.example/updates/manifest_android.json";
	/// <summary>Entwicklungsserver: OBVERIO_UPDATE_URL=http://127.0.0.1:8765/manifest.json</summary>
	public static string ManifestUrl
	{
		get
		{
			// A non-empty environment value overrides both built-in URLs.
			var url = DebugEnv.Get("OBVERIO_UPDATE_URL");
			if (!string.IsNullOrEmpty(url)) return url;
			return OS.GetName() == "Android" ? AndroidManifestUrl : DefaultManifestUrl;
		}
	}

	/// <summary>Live update is the release path. Editor play must stay deterministic.</summary>
	public static bool Enabled => OS.HasFeature("template") || DebugEnv.Get("OBVERIO_UPDATE") == "1";

	/// <summary>
	/// Installierte Pakete einhängen.
	/// Fehlende Pakete werden stillschweigend übersprungen.
	/// </summary>
	public static void MountInstalled()
	{
		// Im Editor keine Pakete einhängen.
		if (OS.HasFeature("editor")) return;
		// Only the version recorded for each id is mounted. A record whose file is gone is skipped
		// rather than failing.
		foreach (var (id, version) in ReadInstalled().Versions)
		{
			var path = PackPath(id, version);
			if (!Godot.FileAccess.FileExists(path)) continue;
			ProjectSettings.LoadResourcePack(ProjectSettings.GlobalizePath(path), replaceFiles: true);
		}
	}

	public static InstalledPacks ReadInstalled()
	{
		try
		{
			// A missing file, unreadable JSON or JSON that deserializes to null all yield an empty
			// record, so every pack then appears uninstalled.
			return Godot.FileAccess.FileExists(InstalledFile)
				? JsonSerializer.Deserialize<InstalledPacks>(Godot.FileAccess.GetFileAsString(InstalledFile)) ?? new()
				: new();
		}
		catch (Exception) { return new(); }
	}

	static void WriteInstalled(InstalledPacks installed)
	{
		Godot.DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(Folder));
		using var file = Godot.FileAccess.Open(InstalledFile, Godot.FileAccess.ModeFlags.Write);
		file.StoreString(JsonSerializer.Serialize(installed));
	}

	static string PackPath(string id, int version)
		=> $"{Folder}{id}_v{version}.pck";

	/// <summary>
	/// A pack is pending when it is unrecorded, recorded at a lower version, or the file for its
	/// recorded version is missing. For example, installed 2 with manifest 3 is pending, while
	/// installed 3 with its file present is not.
	/// </summary>
	public static List<UpdatePack> Pending(UpdateManifest manifest, InstalledPacks installed)
		=> manifest.Packs.Where(pack => !installed.Versions.TryGetValue(pack.Id, out var version)
			|| version < pack.Version
			|| !Godot.FileAccess.FileExists(PackPath(pack.Id, version))).ToList();

	/// <summary>
	/// This is true when no pending pack is Required, including when nothing is pending at all.
	/// </summary>
	public static bool RequiredPresent(UpdateManifest manifest, InstalledPacks installed)
		=> Pending(manifest, installed).All(pack => !pack.Required);

	public static async Task<UpdateManifest> FetchManifestAsync(CancellationToken cancel)
	{
		// The linked source ends the manifest request after 10 s, or earlier if the caller
		// cancels. This is tighter than the client's 30 s limit.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
		timeout.CancelAfter(TimeSpan.FromSeconds(10));
		var text = await Http.GetStringAsync(ManifestUrl, timeout.Token);
		var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
		return JsonSerializer.Deserialize<UpdateManifest>(text, options) ?? new();
	}

	/// <summary>HTTP range resume plus a strict size and SHA-256 verification.</summary>
	public static async Task DownloadAsync(UpdatePack pack, Action<long> addBytes, CancellationToken cancel)
	{
		Directory.CreateDirectory(ProjectSettings.GlobalizePath(Folder));
		var final = ProjectSettings.GlobalizePath(PackPath(pack.Id, pack.Version));
		var part = final + ".part";
		// Der Manifest-Server darf relativ auf einen Unterpfad zeigen; aber nie woandershin.
		var source = new Uri(new Uri(ManifestUrl), pack.Url);
		// A mismatch throws before the part file is read or written.
		if (!string.Equals(source.Host, new Uri(ManifestUrl).Host, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Fremde Adresse: " + pack.Id);
		// Bytes already in the .part file are the resume point. A part longer than the announced
		// Size cannot be this pack, so it is discarded.
		long have = File.Exists(part) ? new FileInfo(part).Length : 0;
		if (have > pack.Size) { File.Delete(part); have = 0; }
		if (have < pack.Size)
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, source);
			if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
			using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
			response.EnsureSuccessStatusCode();
			// Only a 206 answer continues the part file. A plain 200 sends the whole file, so
			// counting and writing restart from zero. For example, with Size 1000 and 400 bytes on
			// disk, a 206 appends the remaining 600.
			bool resumed = have > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
			if (!resumed) have = 0;
			await using var source2 = await response.Content.ReadAsStreamAsync(cancel);
			await using var target = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, System.IO.FileAccess.Write);
			// Reporting the kept bytes first lets the caller's progress total include what was
			// already on disk.
			addBytes(have);
			var buffer = new byte[81920];
			int read;
			while ((read = await source2.ReadAsync(buffer, cancel)) > 0)
			{
				await target.WriteAsync(buffer.AsMemory(0, read), cancel);
				addBytes(read);
			}
		}
		else
		{
			addBytes(have);
		} // nichts mehr zu laden
		// Whether freshly downloaded or already complete, the part must hash to the manifest
		// value. Otherwise it is deleted so the next attempt starts over.
		if (!string.Equals(Sha256Of(part), pack.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			File.Delete(part);
			throw new InvalidDataException("Prüfsumme falsch: " + pack.Id);
		}
		// The file is renamed to its final name only after verification, overwriting any earlier
		// copy of the same version.
		File.Move(part, final, true);
		var by = ReadInstalled();
		// The file of a different previously recorded version is removed, so only the newly
		// recorded version stays on disk.
		if (by.Versions.TryGetValue(pack.Id, out var old) && old != pack.Version)
		{
			var outdated = ProjectSettings.GlobalizePath(PackPath(pack.Id, old));
			if (File.Exists(outdated)) File.Delete(outdated);
		}
		by.Versions[pack.Id] = pack.Version;
		WriteInstalled(by);
	}

	public static void Mount(UpdatePack pack)
		=> ProjectSettings.LoadResourcePack(ProjectSettings.GlobalizePath(PackPath(pack.Id, pack.Version)), replaceFiles: true);

	public static string Sha256Of(string path)
	{
		using var file = File.OpenRead(path);
		return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
	}
}
