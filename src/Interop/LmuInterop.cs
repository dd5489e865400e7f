/*
 * Mirrors, field for field, the native layouts of the game's shared-memory blocks so their bytes
 * can be marshalled into managed structs. LMUScoringData holds session-wide info, a fixed array of
 * per-vehicle scoring entries and a raw byte stream. LMUTelemetryData holds a small header and a
 * fixed array of per-vehicle telemetry, each ending in four LMUWheel entries. Every struct is
 * sequential with Pack = 4, so each offset follows only from declared order and sizes; changing
 * any field's order, type or SizeConst shifts everything after it and misreads the data.
 */
using System.Runtime.InteropServices;

// Le Mans Ultimate shared memory "LMU_Data": SharedMemoryScoringData / SharedMemoryTelemtryData
// (SharedMemoryInterface.hpp) and ScoringInfoV01 / VehicleScoringInfoV01 / TelemInfoV01 /
// TelemWheelV01 / TelemVect3 (the game's InternalsPlugin.hpp), #pragma pack(4). C++ bool is one
// byte (U1); char[] is ANSI.
namespace TalvaVik.Interop
{
    /// <summary>
    /// Three doubles, 24 bytes with no padding; arrays of three of these appear inline as mOri.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUVect3
    {
        public double x;
        public double y;
        public double z;
    }

    /// <summary>
    /// The inline arrays and strings make this struct non-blittable, so it has to go through the
    /// Marshal class rather than a pointer cast.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    internal struct LMUWheel
    {
        public double mSuspensionDeflection;
        public double mRideHeight;
        public double mSuspForce;
        public double mBrakeTemp;
        public double mBrakePressure;
        public double mRotation;
        public double mLateralPatchVel;
        public double mLongitudinalPatchVel;
        public double mLateralGroundVel;
        public double mLongitudinalGroundVel;
        public double mCamber;
        public double mLateralForce;
        public double mLongitudinalForce;
        public double mTireLoad;
        public double mGripFract;
        public double mPressure;
        /// <summary>
        /// SizeConst fixes how many doubles are read inline (3 × 8 = 24 bytes), whatever the
        /// managed array held before.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] mTemperature;
        public double mWear;
        /// <summary>
        /// ByValTStr reads a fixed 16-byte ANSI buffer, and the managed string ends at the first
        /// zero byte.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string mTerrainName;
        /// <summary>
        /// These four one-byte fields end at offset 180 (128 + 24 + 8 + 16 + 4); under Pack = 4 the
        /// next double starts right there, where default 8-byte alignment would have moved it to
        /// 184.
        /// </summary>
        public byte mSurfaceType;
        /// <summary>
        /// U1 is needed because a managed bool marshals as a 4-byte BOOL by default, which would
        /// shift every later field by three bytes; the same holds for every U1 bool below.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool mFlat;
        [MarshalAs(UnmanagedType.U1)]
        public bool mDetached;
        public byte mStaticUndeflectedRadius;
        public double mVerticalTireDeflection;
        public double mWheelYLocation;
        public double mToe;
        public double mTireCarcassTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public double[] mTireInnerLayerTemperature;
        public float mOptimalTemp;
        public byte mCompoundIndex;
        public byte mCompoundType;
        /// <summary>
        /// The 18 reserved bytes take the wheel from 242 to 260 bytes, a multiple of 4, so the four
        /// wheels in mWheels take 1040 bytes with no gaps.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 18)]
        public byte[] mExpansion;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    internal struct LMUVehicleTelemetry
    {
        /// <summary>
        /// Under Pack = 4 mDeltaTime starts at offset 4, straight after the int, instead of 8 as
        /// default alignment would place it.
        /// </summary>
        public int mID;
        public double mDeltaTime;
        public double mElapsedTime;
        public int mLapNumber;
        public double mLapStartET;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mVehicleName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mTrackName;
        public LMUVect3 mPos;
        public LMUVect3 mLocalVel;
        public LMUVect3 mLocalAccel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public LMUVect3[] mOri;
        public LMUVect3 mLocalRot;
        public LMUVect3 mLocalRotAccel;
        public int mGear;
        public double mEngineRPM;
        public double mEngineWaterTemp;
        public double mEngineOilTemp;
        public double mClutchRPM;
        public double mUnfilteredThrottle;
        public double mUnfilteredBrake;
        public double mUnfilteredSteering;
        public double mUnfilteredClutch;
        public double mFilteredThrottle;
        public double mFilteredBrake;
        public double mFilteredSteering;
        public double mFilteredClutch;
        public double mSteeringShaftTorque;
        public double mFront3rdDeflection;
        public double mRear3rdDeflection;
        public double mFrontWingHeight;
        public double mFrontRideHeight;
        public double mRearRideHeight;
        public double mDrag;
        public double mFrontDownforce;
        public double mRearDownforce;
        public double mFuel;
        public double mEngineMaxRPM;
        /// <summary>
        /// mScheduledStops, the three bools and the 8-byte mDentSeverity add 11 bytes to a
        /// 4-aligned offset, so one padding byte comes before mLastImpactET.
        /// </summary>
        public byte mScheduledStops;
        [MarshalAs(UnmanagedType.U1)]
        public bool mOverheating;
        [MarshalAs(UnmanagedType.U1)]
        public bool mDetached;
        [MarshalAs(UnmanagedType.U1)]
        public bool mHeadlights;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mDentSeverity;
        public double mLastImpactET;
        public double mLastImpactMagnitude;
        public LMUVect3 mLastImpactPos;
        public double mEngineTorque;
        public int mCurrentSector;
        /// <summary>
        /// These four bytes keep mFuelCapacity 4-aligned without padding.
        /// </summary>
        public byte mSpeedLimiter;
        public byte mMaxGears;
        public byte mFrontTireCompoundIndex;
        public byte mRearTireCompoundIndex;
        public double mFuelCapacity;
        public byte mFrontFlapActivated;
        public byte mRearFlapActivated;
        public byte mRearFlapLegalStatus;
        public byte mIgnitionStarter;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
        public string mFrontTireCompoundName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
        public string mRearTireCompoundName;
        public byte mSpeedLimiterAvailable;
        public byte mAntiStallActivated;
        /// <summary>
        /// The two bytes of mUnused bring the run from mFrontFlapActivated to 44 bytes (4 + 18 + 18
        /// + 2 + 2), so the float after it needs no padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] mUnused;
        public float mVisualSteeringWheelRange;
        public double mRearBrakeBias;
        public double mTurboBoostPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] mPhysicsToGraphicsOffset;
        public float mPhysicalSteeringWheelRange;
        public double mDeltaBest;
        public double mBatteryChargeFraction;
        public double mElectricBoostMotorTorque;
        public double mElectricBoostMotorRPM;
        public double mElectricBoostMotorTemperature;
        public double mElectricBoostWaterTemperature;
        /// <summary>
        /// This byte, the four bools and the 19 bytes from mWiperState to mTrackLimitsSteps total
        /// 24, so mRegen needs no padding.
        /// </summary>
        public byte mElectricBoostMotorState;
        [MarshalAs(UnmanagedType.U1)]
        public bool mLapInvalidated;
        [MarshalAs(UnmanagedType.U1)]
        public bool mABSActive;
        [MarshalAs(UnmanagedType.U1)]
        public bool mTCActive;
        [MarshalAs(UnmanagedType.U1)]
        public bool mSpeedLimiterActive;
        public byte mWiperState;
        public byte mTC;
        public byte mTCMax;
        public byte mTCSlip;
        public byte mTCSlipMax;
        public byte mTCCut;
        public byte mTCCutMax;
        public byte mABS;
        public byte mABSMax;
        public byte mMotorMap;
        public byte mMotorMapMax;
        public byte mMigration;
        public byte mMigrationMax;
        public byte mFrontAntiSway;
        public byte mFrontAntiSwayMax;
        public byte mRearAntiSway;
        public byte mRearAntiSwayMax;
        public byte mLiftAndCoastProgress;
        public byte mTrackLimitsSteps;
        public float mRegen;
        public float mStateOfCharge;
        public float mVirtualEnergy;
        public float mTimeGapCarAhead;
        public float mTimeGapCarBehind;
        public float mTimeGapPlaceAhead;
        public float mTimeGapPlaceBehind;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
        public string mVehicleModel;
        public byte mVehicleClass;
        public byte mVehicleChampionship;
        /// <summary>
        /// mVehicleModel (30), the two class bytes and these 20 reserved bytes total 52, so mWheels
        /// starts 4-aligned.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] mExpansion;
        /// <summary>
        /// As the last field, the four wheels close each vehicle entry; LMUTelemetryData repeats
        /// this whole struct 104 times.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public LMUWheel[] mWheels;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    internal struct LMUVehicleScoring
    {
        public int mID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string mDriverName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mVehicleName;
        /// <summary>
        /// mID (4), the two name buffers (32 + 64), mTotalLaps and the two sbytes total 104 bytes,
        /// so mLapDist starts at offset 104 with no padding.
        /// </summary>
        public short mTotalLaps;
        public sbyte mSector;
        public sbyte mFinishStatus;
        public double mLapDist;
        public double mPathLateral;
        public double mTrackEdge;
        public double mBestSector1;
        public double mBestSector2;
        public double mBestLapTime;
        public double mLastSector1;
        public double mLastSector2;
        public double mLastLapTime;
        public double mCurSector1;
        public double mCurSector2;
        public short mNumPitstops;
        public short mNumPenalties;
        [MarshalAs(UnmanagedType.U1)]
        public bool mIsPlayer;
        public sbyte mControl;
        [MarshalAs(UnmanagedType.U1)]
        public bool mInPits;
        public byte mPlace;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string mVehicleClass;
        public double mTimeBehindNext;
        public int mLapsBehindNext;
        public double mTimeBehindLeader;
        public int mLapsBehindLeader;
        public double mLapStartET;
        public LMUVect3 mPos;
        public LMUVect3 mLocalVel;
        public LMUVect3 mLocalAccel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public LMUVect3[] mOri;
        public LMUVect3 mLocalRot;
        public LMUVect3 mLocalRotAccel;
        public byte mHeadlights;
        public byte mPitState;
        public byte mServerScored;
        public byte mIndividualPhase;
        public int mQualification;
        public double mTimeIntoLap;
        public double mEstimatedLapTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string mPitGroup;
        public byte mFlag;
        [MarshalAs(UnmanagedType.U1)]
        public bool mUnderYellow;
        public byte mCountLapFlag;
        [MarshalAs(UnmanagedType.U1)]
        public bool mInGarageStall;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] mUpgradePack;
        public float mPitLapDist;
        public float mBestLapSector1;
        public float mBestLapSector2;
        /// <summary>
        /// An 8-byte ulong that Pack = 4 aligns only to 4 bytes.
        /// </summary>
        public ulong mSteamID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string mVehFilename;
        public short mAttackMode;
        public byte mFuelFraction;
        [MarshalAs(UnmanagedType.U1)]
        public bool mDRSState;
        /// <summary>
        /// mAttackMode, the two one-byte fields and these four reserved bytes total 8, so the
        /// struct has no trailing padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] mExpansion;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    internal struct LMUScoringInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mTrackName;
        public int mSession;
        public double mCurrentET;
        public double mEndET;
        public int mMaxLaps;
        public double mLapDist;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mResultsStreamPointer;
        public int mNumVehicles;
        public byte mGamePhase;
        public sbyte mYellowFlagState;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] mSectorFlag;
        public byte mStartLight;
        public byte mNumRedLights;
        [MarshalAs(UnmanagedType.U1)]
        public bool mInRealtime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string mPlayerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string mPlrFileName;
        public double mDarkCloud;
        public double mRaining;
        public double mAmbientTemp;
        public double mTrackTemp;
        public LMUVect3 mWind;
        public double mMinPathWetness;
        public double mMaxPathWetness;
        /// <summary>
        /// mGameMode, the bool and the 2-byte mServerPort fill four bytes, so mServerPublicIP stays
        /// 4-aligned.
        /// </summary>
        public byte mGameMode;
        [MarshalAs(UnmanagedType.U1)]
        public bool mIsPasswordProtected;
        public ushort mServerPort;
        public uint mServerPublicIP;
        public int mMaxPlayers;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string mServerName;
        public float mStartET;
        public double mAvgPathWetness;
        public float mSessionTimeRemaining;
        public float mTimeOfDay;
        [MarshalAs(UnmanagedType.U1)]
        public bool mIsFixedSetup;
        public byte mTrackGripLevel;
        public byte mCloudCoverage;
        public byte mTrackLimitsStepsPerPenalty;
        public byte mTrackLimitsStepsPerPoint;
        /// <summary>
        /// These 187 bytes plus the five one-byte fields before them make 192, a multiple of 4, so
        /// mVehiclePointer follows with no padding.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 187)]
        public byte[] mExpansion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] mVehiclePointer;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUScoringData
    {
        public LMUScoringInfo scoringInfo;
        // size_t scoringStreamSize and its padding: the vehicle array starts 12 bytes after the info.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
        public byte[] scoringStreamSize;
        /// <summary>
        /// Always 104 entries, however many vehicles scoringInfo reports; every marshalled read
        /// copies all of them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public LMUVehicleScoring[] vehScoringInfo;
        /// <summary>
        /// Marshalling copies this 65536-byte buffer into a new managed array on every read of the
        /// struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65536)]
        public byte[] scoringStream;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct LMUTelemetryData
    {
        public byte activeVehicles;
        public byte playerVehicleIdx;
        [MarshalAs(UnmanagedType.U1)]
        public bool playerHasVehicle;
        /// <summary>
        /// The three one-byte header fields are followed by one padding byte, so the array starts
        /// at offset 4, the element alignment under Pack = 4.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public LMUVehicleTelemetry[] telemInfo;
    }
}
