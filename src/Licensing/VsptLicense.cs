/*
 * Reads the first embedded manifest resource whose name ends with "vspt-oem.vsptlic"
 * (case-insensitive) into a byte array and caches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace IxdeRix.Licensing;

using System;
using System.IO;
using System.Reflection;
using System.Linq;

/// <summary>Embedded VSPT OEM license (manifest resource ending in vspt-oem.vsptlic), read once and cached.</summary>
public static class VsptLicense {
	/// <summary>
	/// Stays null until a read succeeds. A missing resource or an exception returns null without
	/// caching, so later reads try again.
	/// </summary>
	static byte[]? _cache;
	public static byte[]? Bytes {
		get {
			if(_cache != null) return _cache;
			try {
				var asm = Assembly.GetExecutingAssembly();
				string? name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("vspt-oem.vsptlic", StringComparison.OrdinalIgnoreCase));
				if(name == null) return null;
				using var s = asm.GetManifestResourceStream(name);
				if(s == null) return null;
				using var ms = new MemoryStream();
				s.CopyTo(ms);
				_cache = ms.ToArray();
				return _cache;
			} catch { return null; }
		}
	}
}
