/*
 * Stand-in for the native libdifile-2 .wdq library; it is not the real library.
 * Written from the managed callers in 003_PriberoFilesWdq/src only.
 *
 * The structs mirror Native/Wdq.cs, Native/Header.cs, Native/Channel.cs and Native/Mark.cs
 * byte for byte (64-bit sizes asserted below), because the managed side reads and writes
 * these records in place through the handle. Bools are one byte holding 0 or 1; enums are int32_t.
 */
#ifndef DIFILE_WDQ_H
#define DIFILE_WDQ_H

#include <stddef.h>
#include <stdint.h>

typedef struct wdq_header {
	uint8_t  channels, reserved1; int16_t ios; uint8_t channels_offset, channel_size; int16_t header_size;
	uint32_t data_size, marks_size; uint16_t annotations_size;
	int16_t  graphics_height, graphics_width, cursor_position;
	uint8_t  overlapping_waveforms, grid_spacing, data_windows, orient;
	double   sample_rate;
	uint32_t time_started, time_stopped;
	int32_t  compression_factor, data_position, time_marker_position;
	uint16_t pre_trigger, post_trigger; int16_t left_limit, right_limit;
	uint8_t  show_cursor, show_waveform_values, show_tbf, show_time_marker, show_percent_eof,
	         show_base_line, scroll_lock, show_event_markers, show_grid, show_annotation;
	int32_t  annotation_state, compression_mode, filtype;
	uint8_t  selected_channel, pkey;
	int32_t  file_display_state;
	uint8_t  scroll_reverse, show_vertical_units_per_division;
	uint8_t  channel_assignments[32];
	uint8_t  reserved2, hi_res;
	int32_t  thermocouple_type, thermocouple_units;
	uint8_t  reserved3, trigger_multiplexer, auto_trig, zero_based_channels;
	int32_t  live_display, marker_display;
	uint8_t  packed, fft_magnitude; uint16_t min_display_fft_freq_idx;
	uint8_t  unwindowed_fft; int32_t fft_window_type;
	uint8_t  spectrum_magnification, spectrum_moving_average, trigger_channel, show_erase_bar;
	int32_t  display_mode;
	uint8_t  negative_trigger_slope, triggered_mode, triggered_storage;
	int16_t  trigger_level; uint8_t xy_stripes; int32_t xy_cursor_display; uint8_t hysteresis;
	uint8_t  remote_events_enabled, remote_storage_enabled, events_negative_slope, storage_negative_slope;
} wdq_header;

typedef struct wdq_channel {
	float    scale_slope, scale_intercept; double calibration_slope, calibration_intercept;
	char     units[7]; uint8_t nxtchn, rdgppt, number;
	int32_t  input_type, gain, full_scale;
	uint8_t  unipolar, digital_input_inversions, scaling_digital_plot, non_linear, thermocouple;
	int32_t  thermocouple_type, acquisition_method;
	uint8_t  can_channel, recalibration_disabled; char annotation[40]; uint16_t wdc_constant;
} wdq_channel;

typedef struct wdq_mark { uint32_t sample, timestamp; char *comment; int32_t slope; } wdq_mark;

typedef struct wdq {
	wdq_header header; wdq_channel *channels; wdq_mark *marks; uint32_t marks_count;
	uint8_t *reserved1; uint32_t reserved1_size; uint8_t *reserved2; uint32_t reserved2_size;
	char *filename; uint8_t read_only;
	void *file_data, *file_marks, *file_annotations, *file_comments;
	uint8_t mux_header; uint32_t comments_size, marks_allocated, wdc_scan_offset;
	uint8_t hidden_channel, eof;
} wdq;

_Static_assert(sizeof(wdq_header) == 200 && offsetof(wdq_header, sample_rate) == 32
	&& offsetof(wdq_header, annotation_state) == 80 && offsetof(wdq_header, channel_assignments) == 102
	&& offsetof(wdq_header, fft_window_type) == 164 && offsetof(wdq_header, storage_negative_slope) == 192,
	"Native.Header layout");
_Static_assert(sizeof(wdq_channel) == 112 && offsetof(wdq_channel, units) == 24
	&& offsetof(wdq_channel, input_type) == 36 && offsetof(wdq_channel, annotation) == 66
	&& offsetof(wdq_channel, wdc_constant) == 106, "Native.Channel layout");
#if UINTPTR_MAX == UINT64_MAX
_Static_assert(sizeof(wdq_mark) == 24 && offsetof(wdq_mark, slope) == 16, "Native.Mark layout");
_Static_assert(sizeof(wdq) == 328 && offsetof(wdq, channels) == 200 && offsetof(wdq, marks_count) == 216
	&& offsetof(wdq, filename) == 256 && offsetof(wdq, read_only) == 264 && offsetof(wdq, mux_header) == 304
	&& offsetof(wdq, marks_allocated) == 312 && offsetof(wdq, eof) == 321, "Native.Wdq layout");
#endif

#endif
