/*
 * Managed view over a native file header. Every property except ChannelAssignments reads or writes
 * its field in place through the stored pointer, so a set changes the native record at once and a
 * get sees whatever bytes are there now. Instances come only from FromNative, which stores the
 * pointer and copies the channel-assignment block into a managed array once. TimeStarted and
 * TimeStopped convert between stored epoch seconds and DateTime; every other property passes the
 * field's own type through unchanged.
 */
using System;

namespace Pribero.Files.Wdq {
	/// <summary>
	/// Neither allocates nor frees the native record: it borrows m_Wdq, so each property access is
	/// valid only while that pointer still addresses a live record. Two Header objects over one
	/// pointer see each other's writes.
	/// </summary>
	public class Header : HeaderLite {

		public const int ChannelsMax = 253;
		/// <summary>
		/// Byte count copied by FromNative. It has to equal the Size of
		/// Native.Header.ChannelAssignmentsBuffer (32): a larger value would read past that block,
		/// and a smaller one would drop its last bytes.
		/// </summary>
		public const int ChannelAssignmentsSize = 32;

		/// <summary>
		/// Set only in FromNative and never reassigned; each unsafe accessor dereferences it
		/// directly, so it must be non-null.
		/// </summary>
		unsafe Native.Wdq*	m_Wdq;
		/// <summary>
		/// Snapshot of the native 32-byte block, taken in FromNative. Later writes to the native
		/// block are not reflected here, and the class offers no setter to write it back.
		/// </summary>
		byte[]				m_ChannelAssignments;

		/// <summary>
		/// The setter stores any byte value, 0 to 255, as given; nothing here compares it with
		/// ChannelsMax.
		/// </summary>
		public unsafe byte Channels {
			get { return m_Wdq->Header.Channels; }
			set { m_Wdq->Header.Channels = value; }
		}

		public unsafe byte _Reserved1 {
			get { return m_Wdq->Header._Reserved1; }
			set { m_Wdq->Header._Reserved1 = value; }
		}

		public unsafe short Ios {
			get { return m_Wdq->Header.Ios; }
			set { m_Wdq->Header.Ios = value; }
		}

		/// <summary>
		/// _ChannelsOffset, _ChannelSize, _HeaderSize, _DataSize, _MarksSize and _AnnotationsSize
		/// are exposed as raw numbers: setting one rewrites only that field and moves or resizes no
		/// data.
		/// </summary>
		public unsafe byte _ChannelsOffset {
			get { return m_Wdq->Header._ChannelsOffset; }
			set { m_Wdq->Header._ChannelsOffset = value; }
		}

		public unsafe byte _ChannelSize {
			get { return m_Wdq->Header._ChannelSize; }
			set { m_Wdq->Header._ChannelSize = value; }
		}

		public unsafe short _HeaderSize {
			get { return m_Wdq->Header._HeaderSize; }
			set { m_Wdq->Header._HeaderSize = value; }
		}

		public unsafe uint _DataSize {
			get { return m_Wdq->Header._DataSize; }
			set { m_Wdq->Header._DataSize = value; }
		}

		public unsafe uint _MarksSize {
			get { return m_Wdq->Header._MarksSize; }
			set { m_Wdq->Header._MarksSize = value; }
		}

		public unsafe ushort _AnnotationsSize {
			get { return m_Wdq->Header._AnnotationsSize; }
			set { m_Wdq->Header._AnnotationsSize = value; }
		}

		public unsafe short GraphicsHeight {
			get { return m_Wdq->Header.GraphicsHeight; }
			set { m_Wdq->Header.GraphicsHeight = value; }
		}

		public unsafe short GraphicsWidth {
			get { return m_Wdq->Header.GraphicsWidth; }
			set { m_Wdq->Header.GraphicsWidth = value; }
		}

		public unsafe short CursorPosition {
			get { return m_Wdq->Header.CursorPosition; }
			set { m_Wdq->Header.CursorPosition = value; }
		}

		public unsafe byte OverlappingWaveforms {
			get { return m_Wdq->Header.OverlappingWaveforms; }
			set { m_Wdq->Header.OverlappingWaveforms = value; }
		}

		public unsafe byte GridSpacing {
			get { return m_Wdq->Header.GridSpacing; }
			set { m_Wdq->Header.GridSpacing = value; }
		}

		public unsafe byte DataWindows {
			get { return m_Wdq->Header.DataWindows; }
			set { m_Wdq->Header.DataWindows = value; }
		}

		public unsafe byte _Orient {
			get { return m_Wdq->Header._Orient; }
			set { m_Wdq->Header._Orient = value; }
		}

		public unsafe double SampleRate {
			get { return m_Wdq->Header.SampleRate; }
			set { m_Wdq->Header.SampleRate = value; }
		}

		public unsafe DateTime TimeStarted {
			// Reads whole seconds from the epoch as a Utc-kind DateTime, whatever kind was set. A
			// stored 86400 gives midnight UTC one day after the epoch, and a Local value set
			// earlier reads back as its UTC equivalent.
			get {
				DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				return epoch.AddSeconds(m_Wdq->Header.TimeStarted);
			}
			set {
				DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				// A local time is converted to UTC first; an unspecified one is taken as UTC.
				// The cast is checked, so a time before 1970 or after the uint range throws
				// OverflowException instead of wrapping. Fractional seconds are truncated:
				// 12:00:00.9 is stored as 12:00:00.
				m_Wdq->Header.TimeStarted = checked((uint)((value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) - epoch).TotalSeconds);
			}
		}

		public unsafe DateTime TimeStopped {
			// Same conversion as TimeStarted; a stored 0 returns the epoch itself, not
			// DateTime.MinValue.
			get {
				DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				return epoch.AddSeconds(m_Wdq->Header.TimeStopped);
			}
			set {
				DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				// Same rules as TimeStarted: a local time is converted to UTC, whole seconds only, and
				// a time outside the uint range from 1970 throws.
				m_Wdq->Header.TimeStopped = checked((uint)((value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value) - epoch).TotalSeconds);
			}
		}

		/// <summary>
		/// CompressionFactor, DataPosition and TimeMarkerPosition are plain ints; negative values
		/// are stored and returned as they are.
		/// </summary>
		public unsafe int CompressionFactor {
			get { return m_Wdq->Header.CompressionFactor; }
			set { m_Wdq->Header.CompressionFactor = value; }
		}

		public unsafe int DataPosition {
			get { return m_Wdq->Header.DataPosition; }
			set { m_Wdq->Header.DataPosition = value; }
		}

		public unsafe int TimeMarkerPosition {
			get { return m_Wdq->Header.TimeMarkerPosition; }
			set { m_Wdq->Header.TimeMarkerPosition = value; }
		}

		/// <summary>
		/// PreTrigger and PostTrigger are ushort, 0 to 65535, while LeftLimit and RightLimit below
		/// are signed shorts, -32768 to 32767.
		/// </summary>
		public unsafe ushort PreTrigger {
			get { return m_Wdq->Header.PreTrigger; }
			set { m_Wdq->Header.PreTrigger = value; }
		}

		public unsafe ushort PostTrigger {
			get { return m_Wdq->Header.PostTrigger; }
			set { m_Wdq->Header.PostTrigger = value; }
		}

		public unsafe short LeftLimit {
			get { return m_Wdq->Header.LeftLimit; }
			set { m_Wdq->Header.LeftLimit = value; }
		}

		public unsafe short RightLimit {
			get { return m_Wdq->Header.RightLimit; }
			set { m_Wdq->Header.RightLimit = value; }
		}

		/// <summary>
		/// Boolean properties touch the one-byte native field directly; the MarshalAs(U1) attribute
		/// on that field plays no part in pointer access.
		/// </summary>
		public unsafe bool ShowCursor {
			get { return m_Wdq->Header.ShowCursor; }
			set { m_Wdq->Header.ShowCursor = value; }
		}

		public unsafe bool ShowWaveformValues {
			get { return m_Wdq->Header.ShowWaveformValues; }
			set { m_Wdq->Header.ShowWaveformValues = value; }
		}

		public unsafe bool ShowTbf {
			get { return m_Wdq->Header.ShowTbf; }
			set { m_Wdq->Header.ShowTbf = value; }
		}

		public unsafe bool ShowTimeMarker {
			get { return m_Wdq->Header.ShowTimeMarker; }
			set { m_Wdq->Header.ShowTimeMarker = value; }
		}

		public unsafe bool ShowPercentEof {
			get { return m_Wdq->Header.ShowPercentEof; }
			set { m_Wdq->Header.ShowPercentEof = value; }
		}

		public unsafe bool ShowBaseLine {
			get { return m_Wdq->Header.ShowBaseLine; }
			set { m_Wdq->Header.ShowBaseLine = value; }
		}

		public unsafe bool ScrollLock {
			get { return m_Wdq->Header.ScrollLock; }
			set { m_Wdq->Header.ScrollLock = value; }
		}

		public unsafe bool ShowEventMarkers {
			get { return m_Wdq->Header.ShowEventMarkers; }
			set { m_Wdq->Header.ShowEventMarkers = value; }
		}

		public unsafe bool ShowGrid {
			get { return m_Wdq->Header.ShowGrid; }
			set { m_Wdq->Header.ShowGrid = value; }
		}

		public unsafe bool ShowAnnotation {
			get { return m_Wdq->Header.ShowAnnotation; }
			set { m_Wdq->Header.ShowAnnotation = value; }
		}

		/// <summary>
		/// The native field already has the enum type, so the stored int comes back unchanged even
		/// when it matches no named value. Any int can be written through the setter by casting.
		/// </summary>
		public unsafe AnnotationState AnnotationState {
			get { return m_Wdq->Header.AnnotationState; }
			set { m_Wdq->Header.AnnotationState = value; }
		}

		public unsafe CompressionMode CompressionMode {
			get { return m_Wdq->Header.CompressionMode; }
			set { m_Wdq->Header.CompressionMode = value; }
		}

		public unsafe FileType _Filtype {
			get { return m_Wdq->Header._Filtype; }
			set { m_Wdq->Header._Filtype = value; }
		}

		public unsafe byte SelectedChannel {
			get { return m_Wdq->Header.SelectedChannel; }
			set { m_Wdq->Header.SelectedChannel = value; }
		}

		public unsafe byte _Pkey {
			get { return m_Wdq->Header._Pkey; }
			set { m_Wdq->Header._Pkey = value; }
		}

		public unsafe FileDisplayState FileDisplayState {
			get { return m_Wdq->Header.FileDisplayState; }
			set { m_Wdq->Header.FileDisplayState = value; }
		}

		public unsafe bool ScrollReverse {
			get { return m_Wdq->Header.ScrollReverse; }
			set { m_Wdq->Header.ScrollReverse = value; }
		}

		public unsafe bool ShowVerticalUnitsPerDivision {
			get { return m_Wdq->Header.ShowVerticalUnitsPerDivision; }
			set { m_Wdq->Header.ShowVerticalUnitsPerDivision = value; }
		}

		/// <summary>
		/// Clones on every call, so callers may modify the returned 32 bytes freely without
		/// touching the cached snapshot; each call allocates a new array.
		/// </summary>
		public byte[] ChannelAssignments {
			get { return (byte[])m_ChannelAssignments.Clone(); }
		}

		public unsafe bool _Reserved2 {
			get { return m_Wdq->Header._Reserved2; }
			set { m_Wdq->Header._Reserved2 = value; }
		}

		public unsafe bool _HiRes {
			get { return m_Wdq->Header._HiRes; }
			set { m_Wdq->Header._HiRes = value; }
		}

		/// <summary>
		/// This is the header's ThermocoupleType enum, not the per-channel ChannelThermocoupleType,
		/// and the same letter has different codes in each: K is 0 here and 3 there.
		/// </summary>
		public unsafe ThermocoupleType ThermocoupleType {
			get { return m_Wdq->Header.ThermocoupleType; }
			set { m_Wdq->Header.ThermocoupleType = value; }
		}

		public unsafe ThermocoupleUnits ThermocoupleUnits {
			get { return m_Wdq->Header.ThermocoupleUnits; }
			set { m_Wdq->Header.ThermocoupleUnits = value; }
		}

		public unsafe bool _Reserved3 {
			get { return m_Wdq->Header._Reserved3; }
			set { m_Wdq->Header._Reserved3 = value; }
		}

		public unsafe byte TriggerMultiplexer {
			get { return m_Wdq->Header.TriggerMultiplexer; }
			set { m_Wdq->Header.TriggerMultiplexer = value; }
		}

		public unsafe bool AutoTrig {
			get { return m_Wdq->Header.AutoTrig; }
			set { m_Wdq->Header.AutoTrig = value; }
		}

		public unsafe bool ZeroBasedChannels {
			get { return m_Wdq->Header.ZeroBasedChannels; }
			set { m_Wdq->Header.ZeroBasedChannels = value; }
		}

		public unsafe LiveDisplay LiveDisplay {
			get { return m_Wdq->Header.LiveDisplay; }
			set { m_Wdq->Header.LiveDisplay = value; }
		}

		public unsafe MarkerDisplay MarkerDisplay {
			get { return m_Wdq->Header.MarkerDisplay; }
			set { m_Wdq->Header.MarkerDisplay = value; }
		}

		public unsafe bool _Packed {
			get { return m_Wdq->Header._Packed; }
			set { m_Wdq->Header._Packed = value; }
		}

		public unsafe bool FftMagnitude {
			get { return m_Wdq->Header.FftMagnitude; }
			set { m_Wdq->Header.FftMagnitude = value; }
		}

		public unsafe ushort MinDisplayFftFreqIdx {
			get { return m_Wdq->Header.MinDisplayFftFreqIdx; }
			set { m_Wdq->Header.MinDisplayFftFreqIdx = value; }
		}

		public unsafe bool UnwindowedFft {
			get { return m_Wdq->Header.UnwindowedFft; }
			set { m_Wdq->Header.UnwindowedFft = value; }
		}

		public unsafe FftWindowType FftWindowType {
			get { return m_Wdq->Header.FftWindowType; }
			set { m_Wdq->Header.FftWindowType = value; }
		}

		public unsafe byte SpectrumMagnification {
			get { return m_Wdq->Header.SpectrumMagnification; }
			set { m_Wdq->Header.SpectrumMagnification = value; }
		}

		public unsafe byte SpectrumMovingAverage {
			get { return m_Wdq->Header.SpectrumMovingAverage; }
			set { m_Wdq->Header.SpectrumMovingAverage = value; }
		}

		public unsafe byte TriggerChannel {
			get { return m_Wdq->Header.TriggerChannel; }
			set { m_Wdq->Header.TriggerChannel = value; }
		}

		public unsafe bool ShowEraseBar {
			get { return m_Wdq->Header.ShowEraseBar; }
			set { m_Wdq->Header.ShowEraseBar = value; }
		}

		public unsafe DisplayMode DisplayMode {
			get { return m_Wdq->Header.DisplayMode; }
			set { m_Wdq->Header.DisplayMode = value; }
		}

		public unsafe bool NegativeTriggerSlope {
			get { return m_Wdq->Header.NegativeTriggerSlope; }
			set { m_Wdq->Header.NegativeTriggerSlope = value; }
		}

		public unsafe bool TriggeredMode {
			get { return m_Wdq->Header.TriggeredMode; }
			set { m_Wdq->Header.TriggeredMode = value; }
		}

		public unsafe bool TriggeredStorage {
			get { return m_Wdq->Header.TriggeredStorage; }
			set { m_Wdq->Header.TriggeredStorage = value; }
		}

		public unsafe short TriggerLevel {
			get { return m_Wdq->Header.TriggerLevel; }
			set { m_Wdq->Header.TriggerLevel = value; }
		}

		public unsafe byte XYStripes {
			get { return m_Wdq->Header.XYStripes; }
			set { m_Wdq->Header.XYStripes = value; }
		}

		public unsafe XYCursorDisplay XYCursorDisplay {
			get { return m_Wdq->Header.XYCursorDisplay; }
			set { m_Wdq->Header.XYCursorDisplay = value; }
		}

		public unsafe byte Hysteresis {
			get { return m_Wdq->Header.Hysteresis; }
			set { m_Wdq->Header.Hysteresis = value; }
		}

		public unsafe bool RemoteEventsEnabled {
			get { return m_Wdq->Header.RemoteEventsEnabled; }
			set { m_Wdq->Header.RemoteEventsEnabled = value; }
		}

		public unsafe bool RemoteStorageEnabled {
			get { return m_Wdq->Header.RemoteStorageEnabled; }
			set { m_Wdq->Header.RemoteStorageEnabled = value; }
		}

		public unsafe bool EventsNegativeSlope {
			get { return m_Wdq->Header.EventsNegativeSlope; }
			set { m_Wdq->Header.EventsNegativeSlope = value; }
		}

		public unsafe bool StorageNegativeSlope {
			get { return m_Wdq->Header.StorageNegativeSlope; }
			set { m_Wdq->Header.StorageNegativeSlope = value; }
		}

		/// <summary>
		/// Private so that FromNative is the only way to obtain an instance, which ensures m_Wdq
		/// and m_ChannelAssignments are set before any property runs.
		/// </summary>
		private Header(){ }

		/// <summary>
		/// Builds the view over an opened file's header; Wdq calls this when it opens one.
		/// </summary>
		internal static unsafe Header FromNative(Native.Wdq* wdq) {
			// wdq must address a live record: the assignment copy below dereferences it
			// immediately, and the returned object keeps using it for every later property access.
			Header header = new Header();
			header.m_Wdq = wdq;
			// Takes the address of the buffer's first byte and views ChannelAssignmentsSize bytes
			// from there. ToArray then copies them into a managed array that no longer depends on
			// the native memory.
			header.m_ChannelAssignments = new ReadOnlySpan<byte>(&wdq->Header.ChannelAssignments.FixedElementField, ChannelAssignmentsSize).ToArray();
			return header;
		}

	}

}
