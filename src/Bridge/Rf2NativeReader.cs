/*
 * Reads rFactor 2 shared-memory buffers read-only: the scoring buffer yields the game phase, and
 * the telemetry buffer yields per-vehicle rows keyed by vehicle ID. Both readers open the map
 * through OpenMap, require the two header counters at offsets 0 and 4 to match, copy structs with
 * ReadStruct, then recheck the counters so that a copy overlapping a write is dropped. Caught
 * failures become a false return or an empty dictionary. Decode, Finite and Positive normalise
 * text and doubles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using TalvaVik.Interop;

namespace TalvaVik.Bridge;

// Lectura no intrusiva de rF2 via shared memory: fase de sesion y telemetria.
// Se descartan lecturas inconsistentes
// para no mezclar frames en una escritura del plugin durante la lectura.
internal sealed class Rf2NativeReader
{
	/// <summary>
	/// Scoring data begins after a 12-byte header; telemetry rows begin at byte 16, with the
	/// vehicle count at offset 12.
	/// </summary>
	private const int ScoringHeaderBytes = 12;
	private const int TelemetryHeaderBytes = 16;

	public bool TryReadSessionPhase(out int phase)
	{
		// Every false return leaves phase at -1.
		phase = -1;

		try
		{
			using var map = OpenMap("$rFactor2SMMP_Scoring$");
			using var view = map.CreateViewAccessor(0L, 0L, MemoryMappedFileAccess.Read);
			// The map must hold the header plus one whole scoring struct before any struct read.
			int scoringSize = ScoringHeaderBytes + Marshal.SizeOf<Rf2ScoringInfo>();
			if (view.Capacity < scoringSize)
			{
				return false;
			}

			uint uint32 = view.ReadUInt32(0L);
			if (uint32 != view.ReadUInt32(4L))
			{
				return false;
			}

			Rf2ScoringInfo rf2ScoringInfo = Rf2NativeReader.ReadStruct<Rf2ScoringInfo>(view, 12L);
			// Both counters must still equal the first value; for example, reading 7 then 8 means
			// a write happened during the copy.
			if (view.ReadUInt32(0L) != uint32 || view.ReadUInt32(4L) != uint32)
			{
				return false;
			}

			// Allows 1 to 128 vehicles and a phase of at most 9; anything else rejects the frame.
			if (rf2ScoringInfo.mNumVehicles < 1 || rf2ScoringInfo.mNumVehicles > 128 || rf2ScoringInfo.mGamePhase > 9)
			{
				return false;
			}

			phase = rf2ScoringInfo.mGamePhase;
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	private static Dictionary<int, Rf2VehicleTelemetry> ReadTelemetry()
	{
		Dictionary<int, Rf2VehicleTelemetry> result = new Dictionary<int, Rf2VehicleTelemetry>();
		try
		{
			using MemoryMappedFile map = OpenMap("$rFactor2SMMP_Telemetry$");
			using MemoryMappedViewAccessor view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
			if (view.Capacity < TelemetryHeaderBytes)
			{
				return result;
			}

			uint begin = view.ReadUInt32(0);
			if (begin != view.ReadUInt32(4))
			{
				return result;
			}

			// A corrupt count cannot drive a huge loop; for example, 500 reads as 128 and -3 reads
			// as 0.
			int vehicleCount = Math.Clamp(view.ReadInt32(12), 0, 128);
			int vehicleSize = Marshal.SizeOf<Rf2VehicleTelemetry>();
			// Uses long arithmetic so the size product cannot overflow int.
			long requiredSize = TelemetryHeaderBytes + (long)vehicleCount * vehicleSize;
			if (view.Capacity < requiredSize)
			{
				return result;
			}
			for (int i = 0; i < vehicleCount; i++)
			{
				Rf2VehicleTelemetry row = Rf2NativeReader.ReadStruct<Rf2VehicleTelemetry>(view, TelemetryHeaderBytes + (long)i * vehicleSize);
				// Skips negative IDs; a duplicate ID keeps the later row.
				if (row.mID >= 0)
				{
					result[row.mID] = row;
				}
			}

			// Descarta si un update asincrono arranco/termino durante la copia.
			if (view.ReadUInt32(0) != view.ReadUInt32(4) || view.ReadUInt32(4) != begin)
			{
				result.Clear();
			}
		}
		catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
		{
		}
		return result;
	}

	private static MemoryMappedFile OpenMap(string name)
	{
		// Tries the bare name first, then the Local and Global namespaces; the first map found is
		// returned.
		string[] prefixes = { "", "Local\\", "Global\\" };
		foreach (var prefix in prefixes)
		{
			try
			{
				return MemoryMappedFile.OpenExisting(prefix + name, MemoryMappedFileRights.Read);
			}
			catch (FileNotFoundException) { }
		}
		// Reached only when none of the three names exists.
		throw new FileNotFoundException("Shared memory buffer absent", name);
	}

	private static T ReadStruct<T>(MemoryMappedViewAccessor view, long offset) where T : struct
	{
		int size = Marshal.SizeOf<T>();
		byte[] bytes = new byte[size];
		view.ReadArray(offset, bytes, 0, size);
		// Pins the buffer so the pointer stays valid while marshalling, and the finally block
		// always frees the handle.
		GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
		try { return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject()); }
		finally { handle.Free(); }
	}

	private static string Decode(byte[] data)
	{
		if (data == null || data.Length == 0) return string.Empty;
		// Text ends at the first NUL byte or at the end of the array, then is trimmed.
		int nul = Array.IndexOf(data, (byte)0);
		if (nul < 0) nul = data.Length;
		return System.Text.Encoding.UTF8.GetString(data, 0, nul).Trim();
	}
	/// <summary>
	/// NaN and infinities become 0; Positive also clamps negatives, so -3.2 becomes 0.
	/// </summary>
	private static double Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v) ? v : 0;
	private static double Positive(double v) => Math.Max(0, Finite(v));
}
