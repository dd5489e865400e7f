using System.Runtime.InteropServices;

// rFactor 2 shared memory map plugin ($rFactor2SMMP_*$): rF2ScoringInfo, rF2VehicleTelemetry,
// rF2WeatherControlInfo, rF2Weather and rF2WeatherControl from the plugin's rF2State.h (= the
// game's ScoringInfoV01 / TelemInfoV01 / WeatherControlInfoV01), #pragma pack(4).
namespace TalvaVik.Interop
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct Rf2ScoringInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] mTrackName;
        public int mSession;
        public double mCurrentET;
        public double mEndET;
        public int mMaxLaps;
        public double mLapDist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] pointer1;
        public int mNumVehicles;
        public byte mGamePhase;
        public sbyte mYellowFlagState;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public sbyte[] mSectorFlag;
        public byte mStartLight;
        public byte mNumRedLights;
        public byte mInRealtime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mPlayerName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] mPlrFileName;
        public double mDarkCloud;
        public double mRaining;
        public double mAmbientTemp;
        public double mTrackTemp;
        public LMUVect3 mWind;
        public double mMinPathWetness;
        public double mMaxPathWetness;
        public byte mGameMode;
        public byte mIsPasswordProtected;
        public ushort mServerPort;
        public uint mServerPublicIP;
        public int mMaxPlayers;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] mServerName;
        public float mStartET;
        public double mAvgPathWetness;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
        public byte[] mExpansion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] pointer2;
    }

    // Only mID is read; the rest of rF2VehicleTelemetry (1888 bytes in the header) is kept as
    // one block so the rows keep the header's stride.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct Rf2VehicleTelemetry
    {
        public int mID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1884)]
        public byte[] mRest;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct RF2WeatherControlInfo
    {
        public double mET;
        // mRaining[3][3]; [1][1] (index 4) is the node at the origin.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public double[] mRaining;
        public double mCloudiness;
        public double mAmbientTempK;
        public double mWindMaxSpeed;
        [MarshalAs(UnmanagedType.U1)]
        public bool mApplyCloudinessInstantly;
        [MarshalAs(UnmanagedType.U1)]
        public bool mUnused1;
        [MarshalAs(UnmanagedType.U1)]
        public bool mUnused2;
        [MarshalAs(UnmanagedType.U1)]
        public bool mUnused3;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 508)]
        public byte[] mExpansion;
    }

    // rF2Weather, the output buffer "$rFactor2SMMP_Weather$": version block, track node size, weather.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct RF2WeatherData
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public double mTrackNodeSize;
        public RF2WeatherControlInfo mWeatherInfo;
    }

    // rF2WeatherControl, the input buffer "$rFactor2SMMP_WeatherControl$": version block, layout
    // version, weather.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct RF2WeatherDataAlt
    {
        public uint mVersionUpdateBegin;
        public uint mVersionUpdateEnd;
        public int mLayoutVersion;
        public RF2WeatherControlInfo mWeatherInfo;
    }
}
