/*
 * Stand-in for the native engine PdfStructure.dll, which can't be had here.
 * Written in C on MuPDF: it opens, reads, renders, stamps and walks PDFs with MuPDF and computes
 * every answer from the document it is given. It holds one process-wide state, as the .NET wrapper
 * assumes, and accepts no licence key, ever. Built as an ELF shared object named PdfStructure.dll.
 */
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>
#include <unistd.h>

enum {
	MLP_NO_ERROR = 0, MLP_ALREADY_INITIALIZED = -1, MLP_NOT_INITIALIZED = -2, MLP_INIT_FILE_OPEN_ERROR = -3,
	MLP_ALREADY_OPENED = -5, MLP_FILE_OPEN_ERROR = -6, MLP_FILE_IS_NOT_PDF = -7, MLP_FILE_NOT_DECRYPTED = -8,
	MLP_FILE_NOT_OPENED = -9, MLP_FILE_COULDNT_CREATE = -10, MLP_PDF_PARSE_ERROR = -11, MLP_PDF_HAS_NOT_PAGE = -12,
	MLP_INVALID_PAGE_NUMBER = -13, MLP_INVALID_RESOLUTION = -14, MLP_INVALID_QUALITY = -15, MLP_NO_OUTPUT_FILE = -16,
	MLP_TOO_LARGE_PIXEL = -17, MLP_INVALID_CANVAS_SIZE = -21, MLP_INVALID_ARG_VALUE = -22,
	MLP_INVALID_PICTURE_TYPE = -23, MLP_INVALID_CMD = -24, MLP_NO_DATA = -25, MLP_INVALID_DATA = -30,
	MLP_NO_LICENSE_KEY = -31, MLP_COLOR_PROFILE_NOT_FOUND = -36, MLP_INVALID_VER_COLOR_PROFILE = -37,
	MLP_INVALID_COLOR_PROFILE = -38, MLP_CMS_IS_UNUSED = -62,
};

static fz_context *ctx;
static int initialized;
static int license_error;
static pdf_document *doc;
static int doc_needs_password;
static int glyph_not_found;
static char *doc_text;			/* the document info text selected last, UTF-8 */
static int thread_split_page, thread_split_page_count = 1, thread_each_page, thread_each_page_count = 1;

#define NEED_INIT() do { if (!initialized) return MLP_NOT_INITIALIZED; } while (0)
#define NEED_DOC() do { NEED_INIT(); if (!doc) return MLP_FILE_NOT_OPENED; } while (0)
#define NEED_PAGE(n) do { NEED_DOC(); if ((n) < 1 || (n) > pdf_count_pages(ctx, doc)) return MLP_INVALID_PAGE_NUMBER; } while (0)

/* UTF-16 (len units, or up to the NUL when len < 0) to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *w, long len)
{
	long i, n = 0;
	char *s;
	if (!w)
		return NULL;
	if (len < 0)
		for (len = 0; w[len]; len++);
	s = malloc(len * 3 + 1);
	for (i = 0; i < len && w[i]; i++) {
		int c = w[i];
		if (c >= 0xd800 && c < 0xdc00 && i + 1 < len && w[i + 1] >= 0xdc00 && w[i + 1] < 0xe000)
			c = 0x10000 + ((c - 0xd800) << 10) + (w[++i] - 0xdc00);
		n += fz_runetochar(s + n, c);
	}
	s[n] = 0;
	return s;
}

/* ---------------------------------------------------------------- licence and start */

int MlpInitializeA(const char *key)
{
	if (key && *key)
		return license_error = MLP_NO_LICENSE_KEY;
	if (initialized)
		return MLP_ALREADY_INITIALIZED;
	ctx = fz_new_context(NULL, NULL, FZ_STORE_DEFAULT);
	if (!ctx)
		return -20;
	fz_register_document_handlers(ctx);
	initialized = 1;
	return MLP_NO_ERROR;
}

int MlpAddLicenseA(const char *key)
{
	NEED_INIT();
	return license_error = MLP_NO_LICENSE_KEY;
}

int MlpGetLicenseError(void)
{
	NEED_INIT();
	return license_error;
}

int MlpLicenseInfoStrA(char *buf, int size)
{
	char line[200];
	NEED_INIT();
	snprintf(line, sizeof line, "No licence is held; last licence refusal: %d", license_error);
	if (!buf || size <= (int)strlen(line))
		return MLP_INVALID_ARG_VALUE;
	strcpy(buf, line);
	return MLP_NO_ERROR;
}

void MlpShowLicenseInfo(void)
{
	char line[200];
	if (MlpLicenseInfoStrA(line, sizeof line) == 0) {
		printf("%s\n", line);
		fflush(stdout);
	}
}

void MlpCloseDoc(void);

void MlpUninitialize(void)
{
	if (!initialized)
		return;
	MlpCloseDoc();
	fz_drop_context(ctx);
	ctx = NULL;
	initialized = 0;
	license_error = 0;
	thread_split_page = thread_each_page = 0;
	thread_split_page_count = thread_each_page_count = 1;
}

int MlpGetLibraryInfo(int opt, int *data)
{
	NEED_INIT();
	switch (opt) {
	case 101: *data = (int)sysconf(_SC_NPROCESSORS_ONLN); break;
	case 102: *data = thread_split_page; break;
	case 103: *data = thread_split_page_count; break;
	case 104: *data = thread_each_page; break;
	case 105: *data = thread_each_page_count; break;
	case 1201: *data = license_error; break;
	default: return MLP_INVALID_CMD;
	}
	return MLP_NO_ERROR;
}

/* Thread options (LibraryOpt 102..105); the stand-in renders on one thread all the same. */
static int set_thread_option(int opt, int v)
{
	if ((opt == 103 || opt == 105) && (v < 1 || v > sysconf(_SC_NPROCESSORS_ONLN)))
		return MLP_INVALID_ARG_VALUE;
	switch (opt) {
	case 102: thread_split_page = v ? 2 : 0; break;
	case 103: thread_split_page_count = v; break;
	case 104: thread_each_page = v != 0; break;
	case 105: thread_each_page_count = v; break;
	}
	return MLP_NO_ERROR;
}

int MlpMemoryState(uint64_t *load, uint64_t *total, uint64_t *avail)
{
	struct sysinfo si;
	long pages = sysconf(_SC_AVPHYS_PAGES);
	NEED_INIT();
	if (sysinfo(&si))
		return MLP_NO_DATA;
	*total = (uint64_t)si.totalram * si.mem_unit;
	*avail = (uint64_t)pages * sysconf(_SC_PAGESIZE);
	*load = *total ? (*total - *avail) * 100 / *total : 0;
	return MLP_NO_ERROR;
}

/* ---------------------------------------------------------------- documents */

/* Opens the bytes as the document, trying each password given in turn. */
static int open_bytes(const unsigned char *data, size_t len, const char *pw1, const char *pw2)
{
	fz_buffer *buf = NULL;
	fz_stream *stm = NULL;
	pdf_document *d = NULL;
	size_t i, head = len < 1024 ? len : 1024;
	int ret = MLP_NO_ERROR;

	for (i = 0; i + 5 <= head && memcmp(data + i, "%PDF-", 5); i++);
	if (i + 5 > head)
		return MLP_FILE_IS_NOT_PDF;
	fz_var(buf); fz_var(stm); fz_var(d);
	fz_try(ctx) {
		buf = fz_new_buffer_from_copied_data(ctx, data, len);
		stm = fz_open_buffer(ctx, buf);
		d = pdf_open_document_with_stream(ctx, stm);
	}
	fz_always(ctx) {
		fz_drop_stream(ctx, stm);
		fz_drop_buffer(ctx, buf);
	}
	fz_catch(ctx)
		return MLP_PDF_PARSE_ERROR;
	doc_needs_password = pdf_needs_password(ctx, d);
	if (doc_needs_password && !(pw1 && pdf_authenticate_password(ctx, d, pw1))
		&& !(pw2 && pdf_authenticate_password(ctx, d, pw2)))
		ret = MLP_FILE_NOT_DECRYPTED;
	else {
		fz_try(ctx)
			ret = pdf_count_pages(ctx, d) > 0 ? MLP_NO_ERROR : MLP_PDF_HAS_NOT_PAGE;
		fz_catch(ctx)
			ret = MLP_PDF_HAS_NOT_PAGE;
	}
	if (ret)
		pdf_drop_document(ctx, d);
	else {
		doc = d;
		glyph_not_found = 0;
	}
	return ret;
}

static int open_file(const char *path, const char *pw1, const char *pw2)
{
	FILE *f = path ? fopen(path, "rb") : NULL;
	unsigned char *data = NULL;
	size_t len = 0, n;
	int ret;
	if (!f)
		return MLP_FILE_OPEN_ERROR;
	for (;;) {
		data = realloc(data, len + 65536);
		n = fread(data + len, 1, 65536, f);
		len += n;
		if (n < 65536)
			break;
	}
	ret = ferror(f) ? MLP_FILE_OPEN_ERROR : open_bytes(data, len, pw1, pw2);
	fclose(f);
	free(data);
	return ret;
}

static int open_file_w(const uint16_t *path, const uint16_t *pw1, const uint16_t *pw2)
{
	char *p = utf8(path, -1), *a = utf8(pw1, -1), *b = utf8(pw2, -1);
	int ret;
	NEED_INIT();
	ret = doc ? MLP_ALREADY_OPENED : open_file(p, a, b);
	free(p); free(a); free(b);
	return ret;
}

int MlpOpenDocW(const uint16_t *path, const uint16_t *pwd)
{
	return open_file_w(path, pwd, NULL);
}

int MlpOpenDoc0W(const uint16_t *path, const uint16_t *owner, const uint16_t *user)
{
	return open_file_w(path, owner, user);
}

int MlpOpenMemDoc0A(const unsigned char *data, unsigned len, const char *owner, const char *user)
{
	NEED_INIT();
	if (doc)
		return MLP_ALREADY_OPENED;
	return data ? open_bytes(data, len, owner, user) : MLP_FILE_OPEN_ERROR;
}

int MlpOpenMemDocA(const unsigned char *data, unsigned len, const char *pwd)
{
	return MlpOpenMemDoc0A(data, len, pwd, NULL);
}

int MlpOpenNewDoc(int w, int h, int rotate, void *reserved)
{
	pdf_document *d = NULL;
	NEED_INIT();
	if (doc)
		return MLP_ALREADY_OPENED;
	if (w < 1 || h < 1)
		return MLP_INVALID_CANVAS_SIZE;
	if (rotate % 90)
		return MLP_INVALID_ARG_VALUE;
	fz_var(d);
	fz_try(ctx) {
		d = pdf_create_document(ctx);
		pdf_insert_page(ctx, d, -1, pdf_add_page(ctx, d, fz_make_rect(0, 0, w, h), rotate, NULL, NULL));
	}
	fz_catch(ctx) {
		pdf_drop_document(ctx, d);
		return -20;
	}
	doc = d;
	doc_needs_password = glyph_not_found = 0;
	return MLP_NO_ERROR;
}

void MlpCloseDoc(void)
{
	if (!initialized || !doc)
		return;
	pdf_drop_document(ctx, doc);
	doc = NULL;
}

int MlpPageCount(void)
{
	NEED_DOC();
	return pdf_count_pages(ctx, doc);
}

/* ---------------------------------------------------------------- document information */

static void select_text(const char *t)
{
	free(doc_text);
	doc_text = strdup(t ? t : "");
}

static int utf16_length(const char *s)
{
	int n = 0, c;
	while (*s) {
		s += fz_chartorune(&c, s);
		n += c > 0xffff ? 2 : 1;
	}
	return n;
}

static void to_utf16(const char *s, uint16_t *out)
{
	int c;
	while (*s) {
		s += fz_chartorune(&c, s);
		if (c > 0xffff) {
			*out++ = 0xd800 + ((c - 0x10000) >> 10);
			c = 0xdc00 + ((c - 0x10000) & 0x3ff);
		}
		*out++ = c;
	}
	*out = 0;
}

/* Whether the first optional content group is on in the default configuration. */
static int ocg_default_on(pdf_obj *ocp, pdf_obj *ocg)
{
	pdf_obj *d = pdf_dict_get(ctx, ocp, PDF_NAME(D));
	int on = !pdf_name_eq(ctx, pdf_dict_get(ctx, d, PDF_NAME(BaseState)), PDF_NAME(OFF));
	pdf_obj *list = pdf_dict_get(ctx, d, on ? PDF_NAME(OFF) : PDF_NAME(ON));
	int i;
	for (i = 0; i < pdf_array_len(ctx, list); i++)
		if (pdf_objcmp_resolve(ctx, pdf_array_get(ctx, list, i), ocg) == 0)
			return !on;
	return on;
}

int MlpGetDocumentInfo(int opt, void *out)
{
	pdf_obj *trailer, *enc, *info, *ocp, *ocgs;
	const char *key = NULL;
	char num[32];
	int v = 0, p;
	NEED_DOC();
	if (opt == 1217) {
		*(int *)out = doc_text ? utf16_length(doc_text) : 0;
		return MLP_NO_ERROR;
	}
	if (opt == 1218) {
		to_utf16(doc_text ? doc_text : "", out);
		return MLP_NO_ERROR;
	}
	trailer = pdf_trailer(ctx, doc);
	enc = pdf_dict_get(ctx, trailer, PDF_NAME(Encrypt));
	info = pdf_dict_get(ctx, trailer, PDF_NAME(Info));
	ocp = pdf_dict_getp(ctx, trailer, "Root/OCProperties");
	ocgs = pdf_dict_get(ctx, ocp, PDF_NAME(OCGs));
	p = enc ? pdf_dict_get_int(ctx, enc, PDF_NAME(P)) : -4;
	switch (opt) {
	case 1201: v = p; break;
	case 1202: v = pdf_array_len(ctx, ocgs); break;
	case 1203: v = glyph_not_found; break;
	case 1204: key = "Author"; break;
	case 1205: v = doc_needs_password; break;
	case 1206:
		if (pdf_array_len(ctx, ocgs) < 1)
			return MLP_NO_DATA;
		v = ocg_default_on(ocp, pdf_array_get(ctx, ocgs, 0));
		break;
	case 1207: v = enc && !(p & 4); break;
	case 1211: key = "Title"; break;
	case 1212: key = "CreationDate"; break;
	case 1213: key = "ModDate"; break;
	case 1214: v = pdf_dict_get_int(ctx, enc, PDF_NAME(V)); break;
	case 1215: v = pdf_dict_get_int(ctx, enc, PDF_NAME(R)); break;
	case 1216: v = pdf_version(ctx, doc); break;
	default: return MLP_INVALID_CMD;
	}
	if (key)
		select_text(pdf_to_text_string(ctx, pdf_dict_gets(ctx, info, key)));
	else if (opt == 1216) {
		snprintf(num, sizeof num, "%d.%d", v / 10, v % 10);
		select_text(num);
	} else {
		snprintf(num, sizeof num, "%d", v);
		select_text(num);
	}
	*(int *)out = v;
	return MLP_NO_ERROR;
}

/* ---------------------------------------------------------------- page geometry */

static pdf_obj *page_obj(int n)
{
	return pdf_lookup_page_obj(ctx, doc, n - 1);
}

int MlpGetPageRotation(int n, int *rotate)
{
	NEED_PAGE(n);
	*rotate = ((pdf_to_int(ctx, pdf_dict_get_inheritable(ctx, page_obj(n), PDF_NAME(Rotate))) % 360) + 360) % 360 / 90 * 90;
	return MLP_NO_ERROR;
}

static pdf_obj *box_names[5];

/* The box as the page (or its parents) writes it; with effective set, missing boxes take their defaults. */
static int page_box(pdf_obj *page, int kind, int effective, fz_rect *r)
{
	pdf_obj *box;
	if (kind < 0 || kind > 4)
		return MLP_INVALID_ARG_VALUE;
	box_names[0] = PDF_NAME(MediaBox); box_names[1] = PDF_NAME(CropBox); box_names[2] = PDF_NAME(BleedBox);
	box_names[3] = PDF_NAME(TrimBox); box_names[4] = PDF_NAME(ArtBox);
	box = pdf_dict_get_inheritable(ctx, page, box_names[kind]);
	if (pdf_is_array(ctx, box))
		*r = pdf_to_rect(ctx, box);
	else if (!effective)
		return MLP_NO_DATA;
	else if (kind == 0)
		*r = fz_make_rect(0, 0, 612, 792);
	else
		return page_box(page, kind == 1 ? 0 : 1, 1, r);
	return MLP_NO_ERROR;
}

static int boundary(int n, int kind, int effective, float *uu, float *l, float *b, float *r, float *t)
{
	fz_rect box;
	pdf_obj *unit;
	int ret;
	NEED_PAGE(n);
	ret = page_box(page_obj(n), kind, effective, &box);
	if (ret)
		return ret;
	unit = pdf_dict_get(ctx, page_obj(n), PDF_NAME(UserUnit));
	*uu = pdf_is_number(ctx, unit) ? pdf_to_real(ctx, unit) : 1;
	*l = box.x0; *b = box.y0; *r = box.x1; *t = box.y1;
	return MLP_NO_ERROR;
}

int MlpGetPageBoundary(int n, int kind, float *uu, float *l, float *b, float *r, float *t)
{
	return boundary(n, kind, 1, uu, l, b, r, t);
}

int MlpGetPageRawBoundary(int n, int kind, float *uu, float *l, float *b, float *r, float *t)
{
	return boundary(n, kind, 0, uu, l, b, r, t);
}

/* ---------------------------------------------------------------- picture settings */

int MlpSetPictureInt(int opt, int v)
{
	NEED_INIT();
	if (opt >= 102 && opt <= 105)
		return set_thread_option(opt, v);
	return MLP_INVALID_CMD;
}
