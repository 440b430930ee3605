/*
 * Stand-in for the native libdifile-2 .wdq library; it is not the real library.
 * It exports the entry points 003_PriberoFilesWdq/src/Native/NativeMethods.cs imports and does
 * their work on real files, in a layout of its own (native byte order):
 *
 *   0            header record (200 bytes)
 *   200          channel records, 112 bytes each             (_ChannelsOffset, _ChannelSize)
 *   _HeaderSize  marks area of MARKS_MAX disk_mark records,  _MarksSize bytes in use
 *   data_off()   interleaved int16 values, scan by scan,     _DataSize bytes
 *
 * Seek positions and Mark.Sample count scans (one value of every channel); the counts of
 * read and append count values, a multiple of the channel count. Engineering units are
 * raw * ScaleSlope + ScaleIntercept. Return codes are errno numbers; the managed side
 * hands back EEXIST (17, no room for another mark) and ENOENT (2, no mark to delete)
 * and reads EINVAL (22) from validate and from a refused normal close.
 */
#define _GNU_SOURCE
#include "wdq.h"
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MARKS_MAX 16
#define COMMENT_SIZE 40 /* Mark.MarkCommentSize */

typedef struct { uint32_t sample, timestamp; int32_t slope; char comment[COMMENT_SIZE]; } disk_mark;

/* The handle points at pub; the rest is this library's own. */
typedef struct { wdq pub; int fd; uint8_t nch; int64_t pos; } wdq_file;

static int64_t marks_off(wdq_file *f) { return sizeof(wdq_header) + f->nch * sizeof(wdq_channel); }
static int64_t data_off(wdq_file *f) { return marks_off(f) + MARKS_MAX * sizeof(disk_mark); }
static int64_t scans(wdq_file *f) { return f->pub.header.data_size / (2 * f->nch); }

static int put(int fd, const void *p, size_t n, int64_t off)
{
	ssize_t r = pwrite(fd, p, n, off);
	return r == (ssize_t)n ? 0 : r < 0 ? errno : EIO;
}

static int get(int fd, void *p, size_t n, int64_t off)
{
	ssize_t r = pread(fd, p, n, off);
	return r == (ssize_t)n ? 0 : r < 0 ? errno : EINVAL;
}

static void free_file(wdq_file *f)
{
	if (f->fd >= 0)
		close(f->fd);
	for (uint32_t i = 0; i < f->pub.marks_count; i++)
		free(f->pub.marks[i].comment);
	free(f->pub.marks);
	free(f->pub.channels);
	free(f->pub.filename);
	free(f);
}

static int save(wdq_file *f)
{
	wdq *w = &f->pub;
	disk_mark m[MARKS_MAX] = { 0 };
	int r;
	for (uint32_t i = 0; i < w->marks_count; i++) {
		m[i].sample = w->marks[i].sample;
		m[i].timestamp = w->marks[i].timestamp;
		m[i].slope = w->marks[i].slope;
		if (w->marks[i].comment)
			strncpy(m[i].comment, w->marks[i].comment, COMMENT_SIZE - 1);
	}
	if ((r = put(f->fd, &w->header, sizeof w->header, 0))
	    || (r = put(f->fd, w->channels, f->nch * sizeof(wdq_channel), sizeof(wdq_header))))
		return r;
	return put(f->fd, m, w->marks_count * sizeof *m, marks_off(f));
}

static int create(wdq_file *f, uint8_t n)
{
	wdq_header *h = &f->pub.header;
	f->nch = n;
	if (!(f->pub.channels = calloc(n, sizeof(wdq_channel))))
		return ENOMEM;
	h->channels = n;
	h->channels_offset = sizeof(wdq_header);
	h->channel_size = sizeof(wdq_channel);
	h->header_size = marks_off(f);
	h->sample_rate = 1;
	for (uint8_t i = 0; i < n; i++) {
		f->pub.channels[i].scale_slope = 1;
		f->pub.channels[i].calibration_slope = 1;
		f->pub.channels[i].number = i;
	}
	return save(f);
}

static int load(wdq_file *f)
{
	wdq *w = &f->pub;
	wdq_header *h = &w->header;
	disk_mark m[MARKS_MAX];
	int r;
	if ((r = get(f->fd, h, sizeof *h, 0)))
		return r;
	f->nch = h->channels;
	if (!f->nch || h->channels_offset != sizeof *h || h->channel_size != sizeof(wdq_channel)
	    || h->header_size != marks_off(f) || h->marks_size > sizeof m || h->marks_size % sizeof *m)
		return EINVAL;
	if (!(w->channels = calloc(f->nch, sizeof(wdq_channel))))
		return ENOMEM;
	if ((r = get(f->fd, w->channels, f->nch * sizeof(wdq_channel), sizeof *h))
	    || (r = get(f->fd, m, h->marks_size, marks_off(f))))
		return r;
	for (; w->marks_count < h->marks_size / sizeof *m; w->marks_count++) {
		disk_mark *d = &m[w->marks_count];
		char *comment = d->comment[0] ? strndup(d->comment, COMMENT_SIZE - 1) : NULL;
		w->marks[w->marks_count] = (wdq_mark){ d->sample, d->timestamp, comment, d->slope };
	}
	return 0;
}

/* omode: ReadOnly 0, Normal 1 (both open an existing file), Overwrite 2 (creates or truncates
 * the file with `channels` channels). otype (Wdq 0, Wdh 1) is accepted; both get this layout. */
EXPORT int di_file_wdq_open(wdq **out, const char *filename, int32_t omode, int32_t otype, uint8_t channels)
{
	wdq_file *f;
	int r;
	(void)otype;
	*out = NULL;
	if (omode < 0 || omode > 2 || (omode == 2 && !channels))
		return EINVAL;
	if (!(f = calloc(1, sizeof *f)))
		return ENOMEM;
	f->fd = open(filename, omode == 0 ? O_RDONLY : omode == 1 ? O_RDWR : O_RDWR | O_CREAT | O_TRUNC, 0666);
	r = f->fd < 0 ? errno : 0;
	if (!r && (!(f->pub.marks = calloc(MARKS_MAX, sizeof(wdq_mark))) || !(f->pub.filename = strdup(filename))))
		r = ENOMEM;
	if (!r)
		r = omode == 2 ? create(f, channels) : load(f);
	if (r) {
		free_file(f);
		return r;
	}
	f->pub.read_only = omode == 0;
	f->pub.marks_allocated = MARKS_MAX;
	f->pub.wdc_scan_offset = data_off(f);
	*out = &f->pub;
	return 0;
}

EXPORT int di_file_wdq_open_read(wdq **out, const char *filename)
{
	return di_file_wdq_open(out, filename, 0, 0, 0);
}

/* Checks the rules the layout implies, in ValidateResults order; 22 when one fails. */
EXPORT int di_file_wdq_validate(wdq *w, int32_t *results)
{
	wdq_file *f = (wdq_file *)w;
	wdq_header *h = &w->header;
	int32_t r = h->channels != f->nch ? 1                                  /* Channels */
		: h->header_size != marks_off(f) ? 3                           /* HeaderSize */
		: h->data_size % (2 * f->nch) ? 4                              /* DataSize */
		: h->marks_size != w->marks_count * sizeof(disk_mark) ? 5      /* MarksSize */
		: !(h->sample_rate > 0) ? 10                                   /* SampleRate */
		: h->selected_channel >= f->nch ? 12                           /* SelectedChannel */
		: h->trigger_channel >= f->nch ? 18 : 0;                       /* TriggerChannel */
	for (uint8_t i = 0; !r && i < f->nch; i++)
		r = w->channels[i].scale_slope == 0 ? 22                       /* ChannelScaleSlope */
			: w->channels[i].calibration_slope == 0 ? 23 : 0;      /* ChannelCalibrationSlope */
	if (!r && h->time_stopped && h->time_stopped < h->time_started)
		r = 25;                                                        /* Timestamps */
	*results = r;
	return r ? EINVAL : 0;
}

EXPORT int di_file_wdq_save(wdq *w)
{
	return save((wdq_file *)w);
}

/* A normal close validates and saves, and refuses with 22 (handle intact) when the file is
 * invalid; a forced close drops what was not saved or flushed and always succeeds. */
EXPORT int di_file_wdq_close(wdq *w, int32_t normal)
{
	int32_t results;
	int r;
	if (normal && !w->read_only) {
		if (di_file_wdq_validate(w, &results))
			return EINVAL;
		if ((r = save((wdq_file *)w)))
			return r;
	}
	free_file((wdq_file *)w);
	return 0;
}

static int add_mark(wdq *w, const wdq_mark *m, uint32_t timestamp)
{
	wdq_mark *to = &w->marks[w->marks_count];
	if (w->marks_count == w->marks_allocated)
		return EEXIST;
	if (m->comment && !(to->comment = strndup(m->comment, COMMENT_SIZE - 1)))
		return ENOMEM;
	to->sample = m->sample;
	to->timestamp = timestamp;
	to->slope = m->slope;
	w->header.marks_size = ++w->marks_count * sizeof(disk_mark);
	return 0;
}

/* The mark's time follows from its sample and the sample rate. */
EXPORT int di_file_wdq_mark_set(wdq *w, const wdq_mark *mark)
{
	double rate = w->header.sample_rate;
	return add_mark(w, mark, w->header.time_started + (rate > 0 ? (uint32_t)(mark->sample / rate) : 0));
}

EXPORT int di_file_wdq_mark_start(wdq *w, const wdq_mark *mark)
{
	return add_mark(w, mark, mark->timestamp);
}

EXPORT int di_file_wdq_mark_delete(wdq *w)
{
	if (!w->marks_count)
		return ENOENT;
	w->marks_count--;
	free(w->marks[w->marks_count].comment);
	w->marks[w->marks_count].comment = NULL;
	w->header.marks_size = w->marks_count * sizeof(disk_mark);
	return 0;
}

/* Writes the annotation straight into the channel record in the file and in memory. */
EXPORT int di_file_wdq_annotation_set(wdq *w, uint8_t channel_idx, const char *annotation)
{
	wdq_file *f = (wdq_file *)w;
	char buf[sizeof w->channels->annotation] = { 0 };
	int r;
	if (channel_idx >= f->nch)
		return EINVAL;
	if (annotation)
		strncpy(buf, annotation, sizeof buf - 1);
	if ((r = put(f->fd, buf, sizeof buf, sizeof(wdq_header) + channel_idx * sizeof(wdq_channel)
	    + offsetof(wdq_channel, annotation))))
		return r;
	memcpy(w->channels[channel_idx].annotation, buf, sizeof buf);
	return 0;
}

EXPORT int di_file_wdq_read(wdq *w, int16_t *data, uint32_t samples, uint32_t *samples_read)
{
	wdq_file *f = (wdq_file *)w;
	int64_t left = (scans(f) - f->pos) * f->nch;
	ssize_t r;
	if (samples < f->nch || samples % f->nch)
		return EINVAL;
	r = pread(f->fd, data, 2 * (samples < left ? samples : left > 0 ? left : 0), data_off(f) + 2 * f->pos * f->nch);
	if (r < 0)
		return errno;
	f->pos += r / (2 * f->nch);
	if (samples_read)
		*samples_read = r / (2 * f->nch) * f->nch;
	return 0;
}

EXPORT int di_file_wdq_read_eu(wdq *w, double *data, uint32_t samples, uint32_t *samples_read)
{
	int16_t *raw = malloc(2 * (size_t)samples + 1);
	uint32_t n = 0;
	int r = raw ? di_file_wdq_read(w, raw, samples, &n) : ENOMEM;
	for (uint32_t i = 0; i < n; i++) {
		wdq_channel *c = &w->channels[i % ((wdq_file *)w)->nch];
		data[i] = raw[i] * (double)c->scale_slope + c->scale_intercept;
	}
	free(raw);
	if (samples_read)
		*samples_read = n;
	return r;
}

EXPORT int di_file_wdq_append(wdq *w, const int16_t *data, uint32_t samples, uint32_t *samples_written)
{
	wdq_file *f = (wdq_file *)w;
	ssize_t r;
	if (samples % f->nch)
		return EINVAL;
	r = pwrite(f->fd, data, 2 * (size_t)samples, data_off(f) + w->header.data_size);
	if (r < 0)
		return errno;
	w->header.data_size += r / (2 * f->nch) * 2 * f->nch;
	if (samples_written)
		*samples_written = r / (2 * f->nch) * f->nch;
	return 0;
}

EXPORT int di_file_wdq_append_eu(wdq *w, const double *data, uint32_t samples, uint32_t *samples_written)
{
	int16_t *raw = malloc(2 * (size_t)samples + 1);
	int r;
	if (!raw)
		return ENOMEM;
	for (uint32_t i = 0; i < samples; i++) {
		wdq_channel *c = &w->channels[i % ((wdq_file *)w)->nch];
		double v = (data[i] - c->scale_intercept) / c->scale_slope;
		raw[i] = v < 32767 ? v > -32768 ? (int16_t)lround(v) : -32768 : 32767;
	}
	r = di_file_wdq_append(w, raw, samples, samples_written);
	free(raw);
	return r;
}

/* whence is SEEK_SET, SEEK_CUR or SEEK_END; the position stays within the recorded scans. */
static int go(wdq_file *f, int64_t offset, int32_t whence)
{
	int64_t base = whence == SEEK_SET ? 0 : whence == SEEK_CUR ? f->pos : whence == SEEK_END ? scans(f) : -1;
	if (base < 0 || offset < -base || offset > scans(f) - base)
		return EINVAL;
	f->pos = base + offset;
	return 0;
}

EXPORT int di_file_wdq_seek(wdq *w, int64_t sample_offset, int32_t whence, int64_t *current_sample)
{
	int r = go((wdq_file *)w, sample_offset, whence);
	if (!r && current_sample)
		*current_sample = ((wdq_file *)w)->pos;
	return r;
}

/* The offset is whole seconds; the result is seconds since 1970 (TimeStarted plus the position). */
EXPORT int di_file_wdq_seek_time(wdq *w, int64_t time_offset, int32_t whence, int64_t *current_time)
{
	double rate = w->header.sample_rate;
	int r = rate > 0 ? go((wdq_file *)w, (int64_t)(time_offset * rate), whence) : EINVAL;
	if (!r && current_time)
		*current_time = w->header.time_started + (int64_t)(((wdq_file *)w)->pos / rate);
	return r;
}

/* Puts the recorded data size into the file's header and syncs the file, so the samples
 * appended so far survive a forced close. */
EXPORT int di_file_wdq_flush(wdq *w)
{
	wdq_file *f = (wdq_file *)w;
	int r = put(f->fd, &w->header.data_size, sizeof w->header.data_size, offsetof(wdq_header, data_size));
	return r ? r : fsync(f->fd) ? errno : 0;
}

EXPORT void Version(int32_t *major, int32_t *minor, int32_t *patch, int32_t *build, char *extra)
{
	*major = 2;
	*minor = *patch = *build = 0;
	strcpy(extra, "stand-in");
}
