/*
 * Copies a fixed-size weather structure out of a named shared-memory map and passes its
 * weather-control block to ConvertRf2WeatherInfoToState, with reason saying why a read failed.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using TalvaVik.Interop;

namespace TalvaVik.Bridge
{
    internal sealed partial class LmuNativeReader
    {
        private static bool TryReadRf2SharedWeatherMap<T>(string mapName, out Rf2SharedWeatherState state, out string reason) where T : struct
        {
            state = new Rf2SharedWeatherState();
            reason = "missing";

            try
            {
                // The view spans exactly Marshal.SizeOf(T) bytes, so T has to match the map's
                // layout.
                int byteSize = Marshal.SizeOf(typeof(T));
                using (var mmf = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read))
                using (var accessor = mmf.CreateViewAccessor(0, byteSize, MemoryMappedFileAccess.Read))
                {
                    byte[] buffer = new byte[byteSize];
                    accessor.ReadArray(0, buffer, 0, buffer.Length);
                    object data = BytesToStructure<T>(buffer);
                    // Any T other than the two weather layouts fails this cast and ends in an
                    // "err:" reason.
                    RF2WeatherControlInfo info = data is RF2WeatherData weather ? weather.mWeatherInfo : ((RF2WeatherDataAlt)data).mWeatherInfo;
                    // The source tag passed on is the type name and map name joined by a colon,
                    // for example "RF2WeatherDataAlt:" followed by mapName.
                    return ConvertRf2WeatherInfoToState(info, out state, out reason, typeof(T).Name + ":" + mapName);
                }
            }
            catch (FileNotFoundException)
            {
                // OpenExisting raises this when no map of that name exists.
                reason = "missing:" + mapName;
                return false;
            }
            catch (Exception ex)
            {
                reason = "err:" + mapName + ":" + ex.GetType().Name + ":" + ex.Message;
                return false;
            }
        }
    }
}
