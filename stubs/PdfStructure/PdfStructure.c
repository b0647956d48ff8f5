/*
 * Stand-in for the native engine PdfStructure.dll, which can't be had here.
 * Written in C on MuPDF: it opens, reads, renders, stamps and walks PDFs with MuPDF and computes
 * every answer from the document it is given; colour management goes through Little CMS, as this
 * MuPDF build has none. It holds one process-wide state, as the .NET wrapper
 * assumes, and accepts no licence key, ever. Built as an ELF shared object named PdfStructure.dll.
 */
#include <mupdf/fitz.h>
#include <mupdf/pdf.h>
#include <lcms2.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/sysinfo.h>
#include <unistd.h>

enum {
	MLP_NO_ERROR = 0, MLP_ALREADY_INITIALIZED = -1, MLP_NOT_INITIALIZED = -2, MLP_INIT_FILE_OPEN_ERROR = -3,
	MLP_ALREADY_OPENED = -5, MLP_FILE_OPEN_ERROR = -6, MLP_FILE_IS_NOT_PDF = -7, MLP_FILE_NOT_DECRYPTED = -8,
	MLP_FILE_NOT_OPENED = -9, MLP_FILE_COULDNT_CREATE = -10, MLP_PDF_PARSE_ERROR = -11, MLP_PDF_HAS_NOT_PAGE = -12,
	MLP_INVALID_PAGE_NUMBER = -13, MLP_INVALID_RESOLUTION = -14, MLP_INVALID_QUALITY = -15, MLP_NO_OUTPUT_FILE = -16,
	MLP_TOO_LARGE_PIXEL = -17, MLP_MEMORY_ERROR = -20, MLP_INVALID_CANVAS_SIZE = -21, MLP_INVALID_ARG_VALUE = -22,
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

/* Picture settings; mode is the PictureOpt code of the pixel mode, box the BoundaryBox used. */
struct picture {
	double xdpi, ydpi;
	int px, py, box, mode, threshold, transparent, quality, cms, verbose;
	void (*callback)(void *info);
};
static const struct picture picture_defaults = { 72, 72, 0, 0, 1, 0, 128, 0, 75, 0, 0, NULL };
static struct picture pic = { 72, 72, 0, 0, 1, 0, 128, 0, 75, 0, 0, NULL };
static cmsHPROFILE profiles[3];	/* RGB, gray, CMYK */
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
		return MLP_MEMORY_ERROR;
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
void ExnClosePage(void);
static void free_all_stamps(void);
static void reset_extractor(void);

void MlpUninitialize(void)
{
	if (!initialized)
		return;
	MlpCloseDoc();
	free_all_stamps();
	reset_extractor();
	for (int i = 0; i < 3; i++)
		if (profiles[i])
			cmsCloseProfile(profiles[i]);
	fz_drop_context(ctx);
	ctx = NULL;
	initialized = 0;
	license_error = 0;
	thread_split_page = thread_each_page = 0;
	thread_split_page_count = thread_each_page_count = 1;
	pic = picture_defaults;
	memset(profiles, 0, sizeof profiles);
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

/* The whole file in a malloc'd buffer, NUL-terminated; NULL when it can't be read. */
static char *read_file(const char *path, size_t *len)
{
	FILE *f = path ? fopen(path, "rb") : NULL;
	char *data = NULL;
	size_t n;
	if (!f)
		return NULL;
	for (*len = 0;; *len += n) {
		data = realloc(data, *len + 65537);
		n = fread(data + *len, 1, 65536, f);
		if (n < 65536)
			break;
	}
	*len += n;
	data[*len] = 0;
	if (ferror(f)) {
		free(data);
		data = NULL;
	}
	fclose(f);
	return data;
}

static int open_file(const char *path, const char *pw1, const char *pw2)
{
	size_t len;
	char *data = read_file(path, &len);
	int ret = data ? open_bytes((unsigned char *)data, len, pw1, pw2) : MLP_FILE_OPEN_ERROR;
	free(data);
	return ret;
}

static int open_file_w(const uint16_t *path, const uint16_t *pw1, const uint16_t *pw2)
{
	char *p, *a, *b;
	int ret;
	NEED_INIT();
	p = utf8(path, -1);
	a = utf8(pw1, -1);
	b = utf8(pw2, -1);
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
	pdf_obj *page = NULL;
	NEED_INIT();
	if (doc)
		return MLP_ALREADY_OPENED;
	if (w < 1 || h < 1)
		return MLP_INVALID_CANVAS_SIZE;
	if (rotate % 90)
		return MLP_INVALID_ARG_VALUE;
	fz_var(d);
	fz_var(page);
	fz_try(ctx) {
		d = pdf_create_document(ctx);
		page = pdf_add_page(ctx, d, fz_make_rect(0, 0, w, h), rotate, NULL, NULL);
		pdf_insert_page(ctx, d, -1, page);
	}
	fz_always(ctx) {
		pdf_drop_obj(ctx, page);
	}
	fz_catch(ctx) {
		pdf_drop_document(ctx, d);
		return MLP_MEMORY_ERROR;
	}
	doc = d;
	doc_needs_password = glyph_not_found = 0;
	return MLP_NO_ERROR;
}

void MlpCloseDoc(void)
{
	if (!initialized || !doc)
		return;
	ExnClosePage();
	pdf_drop_document(ctx, doc);
	doc = NULL;
	free(doc_text);
	doc_text = NULL;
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

/* The box as the page (or its parents) writes it; with effective set, missing boxes take their defaults. */
static int page_box(pdf_obj *page, int kind, int effective, fz_rect *r)
{
	pdf_obj *names[] = { PDF_NAME(MediaBox), PDF_NAME(CropBox), PDF_NAME(BleedBox), PDF_NAME(TrimBox), PDF_NAME(ArtBox) }, *box;
	if (kind < 0 || kind > 4)
		return MLP_INVALID_ARG_VALUE;
	box = pdf_dict_get_inheritable(ctx, page, names[kind]);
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

/* The option numbers of PictureOpt; the ones without an effect here are kept as accepted. */
static int picture_option(int o)
{
	return (o >= 0 && o <= 33) || (o >= 36 && o <= 38) || (o >= 43 && o <= 45) || o == 47 || o == 48
		|| (o >= 51 && o <= 58) || (o >= 60 && o <= 63) || (o >= 101 && o <= 105) || (o >= 301 && o <= 304)
		|| o == 501 || o == 502 || (o >= 1001 && o <= 1007) || (o >= 1101 && o <= 1104);
}

int MlpSetPicture(int opt)
{
	NEED_INIT();
	if ((opt >= 0 && opt <= 3) || opt == 36)
		pic.mode = opt;
	else if (opt >= 20 && opt <= 24)
		pic.box = opt - 20;
	else if (opt == 63)
		pic.transparent = 1;
	else if (opt == 502)
		pic.verbose = 0;
	else if (!picture_option(opt))
		return MLP_INVALID_CMD;
	return MLP_NO_ERROR;
}

int MlpSetPictureDouble(int opt, double v)
{
	NEED_INIT();
	if (opt >= 11 && opt <= 13) {
		if (v < 30 || v >= 1220)
			return MLP_INVALID_RESOLUTION;
		if (opt != 13)
			pic.xdpi = v;
		if (opt != 12)
			pic.ydpi = v;
		return MLP_NO_ERROR;
	}
	switch (opt) {
	case 10:
		if (v < 9 || v > 100)
			return MLP_INVALID_QUALITY;
		pic.quality = v;
		return MLP_NO_ERROR;
	case 25: case 26: case 32:
		if (v < 0 || (opt == 32 && v > 255))
			return MLP_INVALID_ARG_VALUE;
		*(opt == 25 ? &pic.px : opt == 26 ? &pic.py : &pic.threshold) = v;
		return MLP_NO_ERROR;
	case 63:
		pic.transparent = v != 0;
		return MLP_NO_ERROR;
	case 102: case 103: case 104: case 105:
		return set_thread_option(opt, v);
	}
	return MlpSetPicture(opt);
}

int MlpSetPictureInt(int opt, int v)
{
	return MlpSetPictureDouble(opt, v);
}

int MlpSetPictureInt2(int opt, int x, int y)
{
	NEED_INIT();
	if (opt != 47)
		return MLP_INVALID_CMD;
	if (x < 0 || y < 0)
		return MLP_INVALID_ARG_VALUE;
	pic.px = x;
	pic.py = y;
	return MLP_NO_ERROR;
}

int MlpSetPictureRGB(void) { return MlpSetPicture(0); }
int MlpSetPictureGray(void) { return MlpSetPicture(1); }
int MlpSetPictureDither(void) { return MlpSetPicture(2); }
int MlpSetPictureBW(void) { return MlpSetPicture(3); }
int MlpSetPictureCMYK(void) { return MlpSetPicture(36); }
int MlpSetPictureTransparent(void) { return MlpSetPicture(63); }
int MlpSetPictureUntransparent(void) { return MlpSetPictureInt(63, 0); }

/* ---------------------------------------------------------------- init settings */

/* Parses XML text; NULL when it isn't well formed or its root element isn't `root`. */
static fz_xml *parse_xml(const char *text, size_t len, const char *root)
{
	fz_xml *xml = NULL;
	fz_buffer *buf = NULL;
	fz_var(xml);
	fz_var(buf);
	fz_try(ctx) {
		buf = fz_new_buffer_from_copied_data(ctx, (const unsigned char *)text, len);
		xml = fz_parse_xml(ctx, buf, 0);
	}
	fz_always(ctx)
		fz_drop_buffer(ctx, buf);
	fz_catch(ctx)
		return NULL;
	if (!fz_xml_is_tag(fz_xml_root(xml), root)) {
		fz_drop_xml(ctx, xml);
		return NULL;
	}
	return xml;
}

static int load_init(const char *text, size_t len)
{
	fz_xml *xml = text ? parse_xml(text, len, "init") : NULL, *item;
	int ret = MLP_NO_ERROR, r;
	if (!xml)
		return MLP_INIT_FILE_OPEN_ERROR;
	for (item = fz_xml_find_down(fz_xml_root(xml), "picture"); item; item = fz_xml_find_next(item, "picture")) {
		const char *opt = fz_xml_att(item, "option"), *v = fz_xml_att(item, "value");
		if (!opt || !v)
			r = MLP_INIT_FILE_OPEN_ERROR;
		else if (strchr(v, '.'))
			r = MlpSetPictureDouble(atoi(opt), atof(v));
		else
			r = MlpSetPictureInt(atoi(opt), atoi(v));
		if (r && !ret)
			ret = r;
	}
	fz_drop_xml(ctx, xml);
	return ret;
}

int MlpLoadInitFileW(const uint16_t *path)
{
	char *p, *text;
	size_t len = 0;
	int ret;
	NEED_INIT();
	p = utf8(path, -1);
	text = read_file(p, &len);
	ret = load_init(text, len);
	free(text);
	free(p);
	return ret;
}

int MlpLoadInitDataW(const uint16_t *xml, int len)
{
	char *text;
	int ret;
	NEED_INIT();
	text = utf8(xml, len);
	ret = load_init(text, text ? strlen(text) : 0);
	free(text);
	return ret;
}

/* ---------------------------------------------------------------- rendering */

/* The picture's size for page n and the matrix from PDF user space to its pixels. */
static int picture_size(int n, int *w, int *h, fz_matrix *m)
{
	fz_rect box, t;
	int rotate;
	NEED_PAGE(n);
	page_box(page_obj(n), pic.box, 1, &box);
	MlpGetPageRotation(n, &rotate);
	*m = fz_concat(fz_make_matrix(1, 0, 0, -1, -box.x0, box.y1), fz_rotate(rotate));
	t = fz_transform_rect(box, *m);
	*w = pic.px ? pic.px : (int)((t.x1 - t.x0) * pic.xdpi / 72 + 0.5);
	*h = pic.py ? pic.py : (int)((t.y1 - t.y0) * pic.ydpi / 72 + 0.5);
	if (*w > 65535 || *h > 65535)
		return MLP_TOO_LARGE_PIXEL;
	if (*w < 1 || *h < 1)
		return MLP_INVALID_CANVAS_SIZE;
	*m = fz_concat(fz_concat(*m, fz_translate(-t.x0, -t.y0)), fz_scale(*w / (t.x1 - t.x0), *h / (t.y1 - t.y0)));
	return MLP_NO_ERROR;
}

int MlpGetPicturePixel(int n, int *x, int *y)
{
	fz_matrix m;
	return picture_size(n, x, y, &m);
}

int MlpGetPicturePixelX(int n)
{
	int x, y, ret = MlpGetPicturePixel(n, &x, &y);
	return ret ? ret : x;
}

int MlpGetPicturePixelY(int n)
{
	int x, y, ret = MlpGetPicturePixel(n, &x, &y);
	return ret ? ret : y;
}

/* The matrix to hand pdf_run_page so that m applies to PDF user space. */
static fz_matrix run_matrix(pdf_page *page, fz_matrix m)
{
	fz_rect media;
	fz_matrix page_ctm;
	pdf_page_transform(ctx, page, &media, &page_ctm);
	return fz_concat(fz_invert_matrix(page_ctm), m);
}

#define CMS_FORMAT(space, n, alpha) (COLORSPACE_SH(space) | CHANNELS_SH(n) | BYTES_SH(1) | EXTRA_SH(alpha))

/* Converts the pixels of src (sRGB or gray of gamma 2.2) into dst, in the colour space of profile. */
static void convert_pixels(fz_pixmap *src, fz_pixmap *dst, cmsHPROFILE profile)
{
	int a = src->alpha, gray = src->n - a == 1;
	cmsToneCurve *gamma = cmsBuildGamma(NULL, 2.2);
	cmsHPROFILE from = gray ? cmsCreateGrayProfile(cmsD50_xyY(), gamma) : cmsCreate_sRGBProfile();
	cmsUInt32Number to = cmsGetColorSpace(profile) == cmsSigCmykData ? CMS_FORMAT(PT_CMYK, 4, a)
		: gray ? CMS_FORMAT(PT_GRAY, 1, a) : CMS_FORMAT(PT_RGB, 3, a);
	cmsHTRANSFORM t = cmsCreateTransform(from, gray ? CMS_FORMAT(PT_GRAY, 1, a) : CMS_FORMAT(PT_RGB, 3, a),
		profile, to, INTENT_RELATIVE_COLORIMETRIC, cmsFLAGS_COPY_ALPHA);
	if (t) {
		cmsDoTransformLineStride(t, src->samples, dst->samples, src->w, src->h, src->stride, dst->stride, 0, 0);
		cmsDeleteTransform(t);
	}
	cmsCloseProfile(from);
	cmsFreeToneCurve(gamma);
}

static const unsigned char bayer[16] = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

int MlpCreatePictW(int n, const uint16_t *path)
{
	char *p = utf8(path, -1);
	const char *ext = p ? strrchr(p, '.') : NULL;
	int gray = pic.mode >= 1 && pic.mode <= 3, cmyk = pic.mode == 36, png, w, h, ret, x, y;
	fz_colorspace *cs;
	fz_pixmap *pix = NULL, *out = NULL;
	fz_device *dev = NULL;
	pdf_page *page = NULL;
	fz_matrix m;
	cmsHPROFILE target;

	if (!initialized || !p || !*p) {
		free(p);
		return initialized ? MLP_NO_OUTPUT_FILE : MLP_NOT_INITIALIZED;
	}
	png = ext && !strcasecmp(ext, ".png");
	ret = picture_size(n, &w, &h, &m);
	if (!ret && !(png && !cmyk) && !(ext && !strcasecmp(ext, ".pam")))
		ret = MLP_INVALID_PICTURE_TYPE;
	if (ret) {
		free(p);
		return ret;
	}
	/* Through a profile, the page is drawn in sRGB (or gray of gamma 2.2) and converted into it. */
	target = pic.cms ? profiles[cmyk ? 2 : gray ? 1 : 0] : NULL;
	cs = cmyk && !target ? fz_device_cmyk(ctx) : gray ? fz_device_gray(ctx) : fz_device_rgb(ctx);
	fz_var(pix); fz_var(dev); fz_var(page);
	fz_try(ctx) {
		page = pdf_load_page(ctx, doc, n - 1);
		pix = fz_new_pixmap(ctx, cs, w, h, NULL, pic.transparent);
		if (pic.transparent)
			fz_clear_pixmap(ctx, pix);
		else
			fz_clear_pixmap_with_value(ctx, pix, 255);
		dev = fz_new_draw_device(ctx, fz_identity, pix);
		pdf_run_page(ctx, page, dev, run_matrix(page, m), NULL);
		fz_close_device(ctx, dev);
		if (target) {
			out = cmyk ? fz_new_pixmap(ctx, fz_device_cmyk(ctx), w, h, NULL, pic.transparent) : fz_keep_pixmap(ctx, pix);
			convert_pixels(pix, out, target);
			fz_drop_pixmap(ctx, pix);
			pix = out;
		}
		if (pic.mode == 2 || pic.mode == 3)
			for (y = 0; y < h; y++)
				for (x = 0; x < w; x++) {
					unsigned char *v = pix->samples + y * pix->stride + x * pix->n;
					int level = pic.mode == 3 ? pic.threshold : bayer[(y & 3) * 4 + (x & 3)] * 16 + 8;
					*v = *v < level ? 0 : 255;
				}
		if (png)
			fz_save_pixmap_as_png(ctx, pix, p);
		else
			fz_save_pixmap_as_pam(ctx, pix, p);
	}
	fz_always(ctx) {
		fz_drop_device(ctx, dev);
		fz_drop_pixmap(ctx, pix);
		fz_drop_page(ctx, (fz_page *)page);
		free(p);
	}
	fz_catch(ctx)
		return MLP_FILE_COULDNT_CREATE;
	return MLP_NO_ERROR;
}

/* ---------------------------------------------------------------- colour management */

int MlpUseCMS(void)
{
	NEED_INIT();
	pic.cms = 1;
	return MLP_NO_ERROR;
}

int MlpUnuseCMS(void)
{
	NEED_INIT();
	if (!pic.cms)
		return MLP_CMS_IS_UNUSED;
	pic.cms = 0;
	return MLP_NO_ERROR;
}

static int set_profile(const uint16_t *path, int which, const char *space)
{
	char *p, *data;
	size_t len = 0;
	cmsHPROFILE h = NULL;
	int ret = MLP_INVALID_COLOR_PROFILE;
	NEED_INIT();
	p = utf8(path, -1);
	data = read_file(p, &len);
	free(p);
	if (!data)
		return MLP_COLOR_PROFILE_NOT_FOUND;
	if (len >= 128 && !memcmp(data + 36, "acsp", 4) && !memcmp(data + 16, space, 4)) {
		if ((unsigned char)data[8] > 4)
			ret = MLP_INVALID_VER_COLOR_PROFILE;
		else if ((h = cmsOpenProfileFromMem(data, len)) != NULL) {
			if (profiles[which])
				cmsCloseProfile(profiles[which]);
			profiles[which] = h;
			ret = MLP_NO_ERROR;
		}
	}
	free(data);
	return ret;
}

int MlpSetRGBProfileW(const uint16_t *path) { return set_profile(path, 0, "RGB "); }
int MlpSetGrayProfileW(const uint16_t *path) { return set_profile(path, 1, "GRAY"); }
int MlpSetCMYKProfileW(const uint16_t *path) { return set_profile(path, 2, "CMYK"); }

/* ---------------------------------------------------------------- stamps */

struct stamp {
	char name[128];
	int page;			/* 0: every page */
	int layer;			/* 13 annotation, 14 foreground, 15 background */
	float x, y, w, h, size, color[3];
	char *text;
};
struct stamp_set {
	int n;
	struct stamp *v;
};
static struct stamp_set stamps, single_stamps;

/* The record the verbose callback receives. */
struct stamp_info {
	int page_num, page_rotate;
	float page_x, page_y, page_w, page_h;
	int stamp_layer;
	char stamp_name[128];
	float stamp_x, stamp_y, stamp_w, stamp_h;
};

static void free_stamps(struct stamp_set *set)
{
	int i;
	for (i = 0; i < set->n; i++)
		free(set->v[i].text);
	free(set->v);
	set->n = 0;
	set->v = NULL;
}

static void free_all_stamps(void)
{
	free_stamps(&stamps);
	free_stamps(&single_stamps);
}

static float attr(fz_xml *item, const char *name, float dflt)
{
	const char *v = fz_xml_att(item, name);
	return v ? atof(v) : dflt;
}

/* Parses <stamps><stamp .../>...</stamps> into set; MLP_INVALID_DATA when it isn't such XML. */
static int parse_stamps(const char *text, size_t len, struct stamp_set *set)
{
	fz_xml *xml = text ? parse_xml(text, len, "stamps") : NULL, *item;
	const char *layer, *color;
	unsigned rgb;
	if (!xml)
		return MLP_INVALID_DATA;
	set->n = 0;
	set->v = NULL;
	for (item = fz_xml_find_down(fz_xml_root(xml), "stamp"); item; item = fz_xml_find_next(item, "stamp")) {
		struct stamp *st;
		set->v = realloc(set->v, (set->n + 1) * sizeof *set->v);
		st = &set->v[set->n++];
		fz_strlcpy(st->name, fz_xml_att(item, "name") ? fz_xml_att(item, "name") : "", sizeof st->name);
		st->page = attr(item, "page", 0);
		layer = fz_xml_att(item, "layer");
		st->layer = layer && !strcmp(layer, "annotation") ? 13 : layer && !strcmp(layer, "background") ? 15 : 14;
		st->x = attr(item, "x", 0);
		st->y = attr(item, "y", 0);
		st->w = attr(item, "width", 0);
		st->h = attr(item, "height", 0);
		st->size = attr(item, "size", 12);
		color = fz_xml_att(item, "color");
		rgb = color ? strtoul(color, NULL, 16) : 0;
		st->color[0] = (rgb >> 16 & 255) / 255.0f;
		st->color[1] = (rgb >> 8 & 255) / 255.0f;
		st->color[2] = (rgb & 255) / 255.0f;
		st->text = strdup(fz_xml_att(item, "text") ? fz_xml_att(item, "text") : "");
	}
	fz_drop_xml(ctx, xml);
	return MLP_NO_ERROR;
}

static int load_stamps_file(const uint16_t *path, struct stamp_set *set)
{
	char *p = utf8(path, -1), *text;
	size_t len = 0;
	int ret;
	text = read_file(p, &len);
	ret = text ? parse_stamps(text, len, set) : MLP_FILE_OPEN_ERROR;
	free(text);
	free(p);
	return ret;
}

static int load_stamps_data(const uint16_t *xml, unsigned len, struct stamp_set *set)
{
	char *text = utf8(xml, len);
	int ret = parse_stamps(text, text ? strlen(text) : 0, set);
	free(text);
	return ret;
}

/* Puts the stamp's text, in Helvetica and its colour, centred in its box at x, y as page content. */
static void paint_content(pdf_obj *page, struct stamp *st, float x, float y)
{
	pdf_obj *res = pdf_dict_get_inheritable(ctx, page, PDF_NAME(Resources)), *fonts, *font, *contents, *list;
	fz_font *helv = fz_new_base14_font(ctx, "Helvetica");
	fz_buffer *buf = fz_new_buffer(ctx, 256);
	float width = 0;
	int c, i;
	const char *s;

	if (!pdf_dict_get(ctx, page, PDF_NAME(Resources))) {
		res = res ? pdf_copy_dict(ctx, res) : pdf_new_dict(ctx, doc, 1);
		pdf_dict_put_drop(ctx, page, PDF_NAME(Resources), res);
	}
	fonts = pdf_dict_get(ctx, res, PDF_NAME(Font));
	if (!fonts)
		fonts = pdf_dict_put_dict(ctx, res, PDF_NAME(Font), 1);
	if (!pdf_dict_gets(ctx, fonts, "StampHelv")) {
		font = pdf_add_new_dict(ctx, doc, 4);
		pdf_dict_put(ctx, font, PDF_NAME(Type), PDF_NAME(Font));
		pdf_dict_put(ctx, font, PDF_NAME(Subtype), PDF_NAME(Type1));
		pdf_dict_put_name(ctx, font, PDF_NAME(BaseFont), "Helvetica");
		pdf_dict_put(ctx, font, PDF_NAME(Encoding), PDF_NAME(WinAnsiEncoding));
		pdf_dict_puts_drop(ctx, fonts, "StampHelv", font);
	}

	for (s = st->text; *s; width += fz_advance_glyph(ctx, helv, fz_encode_character(ctx, helv, c), 0) * st->size)
		s += fz_chartorune(&c, s);
	fz_drop_font(ctx, helv);
	fz_append_printf(ctx, buf, "%sq %g %g %g rg BT /StampHelv %g Tf %g %g Td (", st->layer == 14 ? "Q\n" : "",
		st->color[0], st->color[1], st->color[2], st->size, x + (st->w - width) / 2, y + (st->h - st->size * 0.7f) / 2);
	for (s = st->text; *s; ) {
		s += fz_chartorune(&c, s);
		if (c == '(' || c == ')' || c == '\\')
			fz_append_byte(ctx, buf, '\\');
		fz_append_byte(ctx, buf, c < 256 ? c : '?');
	}
	fz_append_string(ctx, buf, ") Tj ET Q\n");

	/* Foreground: after the page's content, wrapped in q/Q; background: before it. */
	contents = pdf_dict_get(ctx, page, PDF_NAME(Contents));
	list = pdf_new_array(ctx, doc, 4);
	if (st->layer == 14) {
		fz_buffer *q = fz_new_buffer_from_copied_data(ctx, (const unsigned char *)"q\n", 2);
		pdf_array_push_drop(ctx, list, pdf_add_stream(ctx, doc, q, NULL, 0));
		fz_drop_buffer(ctx, q);
	} else
		pdf_array_push_drop(ctx, list, pdf_add_stream(ctx, doc, buf, NULL, 0));
	if (pdf_is_array(ctx, contents))
		for (i = 0; i < pdf_array_len(ctx, contents); i++)
			pdf_array_push(ctx, list, pdf_array_get(ctx, contents, i));
	else if (contents)
		pdf_array_push(ctx, list, contents);
	if (st->layer == 14)
		pdf_array_push_drop(ctx, list, pdf_add_stream(ctx, doc, buf, NULL, 0));
	pdf_dict_put_drop(ctx, page, PDF_NAME(Contents), list);
	fz_drop_buffer(ctx, buf);
}

/* A FreeText annotation with the stamp's text in its box at x, y. */
static void paint_annotation(int n, struct stamp *st, float x, float y)
{
	pdf_page *page = pdf_load_page(ctx, doc, n - 1);
	pdf_annot *annot = NULL;
	fz_rect media;
	fz_matrix page_ctm;
	fz_try(ctx) {
		pdf_page_transform(ctx, page, &media, &page_ctm);
		annot = pdf_create_annot(ctx, page, PDF_ANNOT_FREE_TEXT);
		pdf_set_annot_rect(ctx, annot, fz_transform_rect(fz_make_rect(x, y, x + st->w, y + st->h), page_ctm));
		pdf_set_annot_contents(ctx, annot, st->text);
		pdf_set_annot_default_appearance(ctx, annot, "Helv", st->size, 3, st->color);
		pdf_update_annot(ctx, annot);
	}
	fz_always(ctx) {
		pdf_drop_annot(ctx, annot);
		fz_drop_page(ctx, (fz_page *)page);
	}
	fz_catch(ctx)
		fz_rethrow(ctx);
}

/* Paints the stamps of set named name (all when NULL), at pos when given; MLP_INVALID_ARG_VALUE when none is so named. */
static int paint_stamps(struct stamp_set *set, const char *name, const float *pos)
{
	int i, n, count = pdf_count_pages(ctx, doc), found = 0;
	for (i = 0; i < set->n; i++) {
		struct stamp *st = &set->v[i];
		if (name && strcmp(name, st->name))
			continue;
		found = 1;
		for (n = st->page ? st->page : 1; n <= (st->page ? st->page : count); n++) {
			struct stamp_info info = { n };
			fz_rect crop;
			float x = pos ? pos[0] : st->x, y = pos ? pos[1] : st->y;
			if (n < 1 || n > count)
				return MLP_INVALID_PAGE_NUMBER;
			fz_try(ctx) {
				if (st->layer == 13)
					paint_annotation(n, st, x, y);
				else
					paint_content(page_obj(n), st, x, y);
			}
			fz_catch(ctx)
				return MLP_INVALID_DATA;
			if (pic.verbose && pic.callback) {
				MlpGetPageRotation(n, &info.page_rotate);
				page_box(page_obj(n), 1, 1, &crop);
				info.page_x = crop.x0;
				info.page_y = crop.y0;
				info.page_w = crop.x1 - crop.x0;
				info.page_h = crop.y1 - crop.y0;
				info.stamp_layer = st->layer;
				fz_strlcpy(info.stamp_name, st->name, sizeof info.stamp_name);
				info.stamp_x = x;
				info.stamp_y = y;
				info.stamp_w = st->w;
				info.stamp_h = st->h;
				pic.callback(&info);
			}
		}
	}
	return name && !found ? MLP_INVALID_ARG_VALUE : MLP_NO_ERROR;
}

int MlpSetPictureCallback(int opt, void (*callback)(void *info))
{
	NEED_INIT();
	if (opt != 501)
		return MLP_INVALID_CMD;
	pic.callback = callback;
	pic.verbose = 1;
	return MLP_NO_ERROR;
}

/* Makes set the one in *dst when it was loaded (ret 0). */
static int keep_set(struct stamp_set *dst, struct stamp_set *set, int ret)
{
	if (!ret) {
		free_stamps(dst);
		*dst = *set;
	}
	return ret;
}

int MlpSetStampFileW(const uint16_t *path)
{
	struct stamp_set set;
	NEED_DOC();
	return keep_set(&stamps, &set, load_stamps_file(path, &set));
}

int MlpSetStampDataW(const uint16_t *xml, unsigned len)
{
	struct stamp_set set;
	NEED_DOC();
	return keep_set(&stamps, &set, load_stamps_data(xml, len, &set));
}

int MlpResetStamp(void)
{
	NEED_DOC();
	free_stamps(&stamps);
	return MLP_NO_ERROR;
}

int MlpPaintStamp(void)
{
	NEED_DOC();
	return stamps.n ? paint_stamps(&stamps, NULL, NULL) : MLP_NO_DATA;
}

static int paint_named(const uint16_t *name, const float *pos)
{
	char *s;
	int ret;
	NEED_DOC();
	s = utf8(name, -1);
	ret = !stamps.n ? MLP_NO_DATA : paint_stamps(&stamps, s ? s : "", pos);
	free(s);
	return ret;
}

int MlpPaintStampNameW(const uint16_t *name)
{
	return paint_named(name, NULL);
}

int MlpPaintStampNamePosW(const uint16_t *name, float x, float y)
{
	float pos[2] = { x, y };
	return paint_named(name, pos);
}

static int paint_set_once(struct stamp_set *set, int ret)
{
	if (!ret)
		ret = paint_stamps(set, NULL, NULL);
	free_stamps(set);
	return ret;
}

int MlpPaintStampFileW(const uint16_t *path)
{
	struct stamp_set set = { 0 };
	NEED_DOC();
	return paint_set_once(&set, load_stamps_file(path, &set));
}

int MlpPaintStampDataW(const uint16_t *xml, unsigned len)
{
	struct stamp_set set = { 0 };
	NEED_DOC();
	return paint_set_once(&set, load_stamps_data(xml, len, &set));
}

int MlpSetStampSingleFileW(const uint16_t *path)
{
	struct stamp_set set;
	NEED_DOC();
	return keep_set(&single_stamps, &set, load_stamps_file(path, &set));
}

int MlpSetStampSingleDataW(const uint16_t *xml, unsigned len)
{
	struct stamp_set set;
	NEED_DOC();
	return keep_set(&single_stamps, &set, load_stamps_data(xml, len, &set));
}

/* The stamps of the file at path, then the one-shot set, which is forgotten. */
int MlpPaintStampSingleFileW(const uint16_t *path)
{
	int ret = MlpPaintStampFileW(path);
	if (ret)
		return ret;
	return paint_set_once(&single_stamps, MLP_NO_ERROR);
}

int MlpSavePDFW(const uint16_t *path)
{
	char *p;
	pdf_write_options opts = pdf_default_write_options;
	int ret = MLP_NO_ERROR;
	NEED_DOC();
	p = utf8(path, -1);
	fz_try(ctx)
		pdf_save_document(ctx, doc, p ? p : "", &opts);
	fz_catch(ctx)
		ret = MLP_FILE_COULDNT_CREATE;
	free(p);
	return ret;
}

/* ---------------------------------------------------------------- extractor */

/* The records of PdfExtractor (TExnColor, TExnLine, PExnText ...), field for field. */
struct exn_color { int colorspace; float r, g, b, c, m, y, k, gray; };
struct exn_line { float width, miterLimit; int cap, join, dash_len; float dash_list[32]; float dash_phase; };
struct exn_rect { int x0, y0, x1, y1; };
struct exn_matrix { float a, b, c, d, e, f; };
struct exn_char { int unicode, gid; float x, y; };
struct exn_font { char baseName[72]; char familyName[64]; float size; };
struct exn_text {
	struct exn_matrix trm; struct exn_rect bbox; struct exn_color fill_color, stroke_color;
	unsigned char draw_mode; struct exn_font *font; int length; struct exn_char *chars;
};
struct exn_path_cmd { int op; float param[6]; };
struct exn_path {
	struct exn_matrix trm; struct exn_rect bbox; struct exn_color fill_color, stroke_color;
	unsigned char draw_mode, even_odd; unsigned cmd_len; struct exn_path_cmd *cmd;
};
struct exn_pict { int x, y, width, height; unsigned char n, alpha; unsigned char *samples; };

enum { OBJ_PATH = 1, OBJ_TEXT, OBJ_IMAGE, OBJ_SHADE, OBJ_BEGIN_CLIP, OBJ_END_CLIP, OBJ_TILE };
enum { DRAW_STROKE = 1, DRAW_FILL = 2, DRAW_EVENODD = 4, DRAW_PATH = 8, DRAW_TEXT = 16, DRAW_IMAGE = 32, DRAW_CLIP = 64 };
enum { EXTRACT_PATH = 1, EXTRACT_TEXT = 2, EXTRACT_IMAGE = 4, EXTRACT_MASK = 8, EXTRACT_TILE = 32, EXTRACT_SHADE = 64 };

/* One object of the page, with the colours and stroke state in force when it was drawn. */
struct object {
	int kind, mode, bit;
	struct exn_color fill, stroke;
	struct exn_line line;
	fz_matrix ctm, trm;			/* own space to page space; trm for text: the first glyph's */
	fz_rect bbox;				/* page space */
	fz_text *text;				/* one span */
	fz_path *path;
	fz_stroke_state *stroke_state;
	struct exn_font font;
	int nchars, ncmds;
	struct exn_char *chars;
	struct exn_path_cmd *cmds;
};

static struct {
	int notice, ignore, path_ignore, clip_ignore, text_to_image, path_to_image;
} exn = { 0xffff, 0, 0, 0, 0, 0 };
static struct object *objects;
static int object_count, current = -1, open_page_number;
static struct exn_color in_force_fill, in_force_stroke;
static struct exn_line in_force_line;
static const void *last_filled;		/* the fz_path or fz_text drawn by the last fill, for fill-and-stroke */
static struct exn_text text_record;
static struct exn_path path_record;
static struct exn_pict pict_record;
static fz_pixmap *pict_pixmap;
static const struct exn_color no_color = { 0 };
/* Before any object: black in DeviceGray, width 1, miter limit 10, butt cap, miter join, solid. */
static struct exn_color default_fill = { 3 };
static struct exn_line default_line = { 1, 10 };

static struct exn_color color_of(fz_colorspace *cs, const float *v)
{
	struct exn_color c = { 0 };
	float rgb[3];
	if (!cs)
		return c;
	switch (fz_colorspace_type(ctx, cs)) {
	case FZ_COLORSPACE_GRAY: c.colorspace = 3; c.gray = v[0]; break;
	case FZ_COLORSPACE_CMYK: c.colorspace = 2; c.c = v[0]; c.m = v[1]; c.y = v[2]; c.k = v[3]; break;
	case FZ_COLORSPACE_RGB: c.colorspace = 1; c.r = v[0]; c.g = v[1]; c.b = v[2]; break;
	default:
		fz_convert_color(ctx, cs, v, fz_device_rgb(ctx), rgb, NULL, fz_default_color_params);
		c.colorspace = 1; c.r = rgb[0]; c.g = rgb[1]; c.b = rgb[2];
	}
	return c;
}

static struct exn_line line_of(const fz_stroke_state *st)
{
	struct exn_line l = { st->linewidth, st->miterlimit, st->start_cap, st->linejoin, st->dash_len };
	memcpy(l.dash_list, st->dash_list, sizeof l.dash_list);
	l.dash_phase = st->dash_phase;
	return l;
}

static void reset_in_force(void)
{
	in_force_fill = in_force_stroke = default_fill;
	in_force_line = default_line;
	last_filled = NULL;
}

static struct object *new_object(int kind, int mode, int bit)
{
	struct object *o;
	objects = realloc(objects, (object_count + 1) * sizeof *objects);
	o = memset(&objects[object_count++], 0, sizeof *o);
	o->kind = kind;
	o->mode = mode;
	o->bit = bit;
	o->fill = in_force_fill;
	o->stroke = in_force_stroke;
	o->line = in_force_line;
	o->ctm = fz_identity;
	last_filled = NULL;
	return o;
}

static void free_objects(void)
{
	int i;
	for (i = 0; i < object_count; i++) {
		fz_drop_text(ctx, objects[i].text);
		fz_drop_path(ctx, objects[i].path);
		fz_drop_stroke_state(ctx, objects[i].stroke_state);
		free(objects[i].chars);
		free(objects[i].cmds);
	}
	free(objects);
	objects = NULL;
	object_count = 0;
	current = -1;
	fz_drop_pixmap(ctx, pict_pixmap);
	pict_pixmap = NULL;
}

/* Path walker: the commands as written, in the path's own space. */
static void add_cmd(struct object *o, int op, int n, const float *p)
{
	struct exn_path_cmd *c;
	o->cmds = realloc(o->cmds, (o->ncmds + 1) * sizeof *o->cmds);
	c = memset(&o->cmds[o->ncmds++], 0, sizeof *c);
	c->op = op;
	memcpy(c->param, p, n * sizeof *p);
}
static void walk_moveto(fz_context *c, void *o, float x, float y) { float p[] = { x, y }; add_cmd(o, 1, 2, p); }
static void walk_lineto(fz_context *c, void *o, float x, float y) { float p[] = { x, y }; add_cmd(o, 2, 2, p); }
static void walk_curveto(fz_context *c, void *o, float x1, float y1, float x2, float y2, float x3, float y3)
{
	float p[] = { x1, y1, x2, y2, x3, y3 };
	add_cmd(o, 3, 6, p);
}
static void walk_curvetov(fz_context *c, void *o, float x2, float y2, float x3, float y3) { float p[] = { x2, y2, x3, y3 }; add_cmd(o, 4, 4, p); }
static void walk_curvetoy(fz_context *c, void *o, float x1, float y1, float x3, float y3) { float p[] = { x1, y1, x3, y3 }; add_cmd(o, 5, 4, p); }
static void walk_close(fz_context *c, void *o) { add_cmd(o, 6, 0, NULL); }
static void walk_rectto(fz_context *c, void *o, float x1, float y1, float x2, float y2)
{
	float p[] = { x1, y1, x2 - x1, y2 - y1 };
	add_cmd(o, 7, 4, p);
}
static const fz_path_walker walker = { walk_moveto, walk_lineto, walk_curveto, walk_close, NULL, walk_curvetov, walk_curvetoy, walk_rectto };

static struct object *add_path(int kind, int mode, const fz_path *path, const fz_stroke_state *st, fz_matrix ctm)
{
	struct object *o = new_object(kind, mode, EXTRACT_PATH);
	o->path = fz_clone_path(ctx, (fz_path *)path);
	o->ctm = o->trm = ctm;
	o->bbox = fz_bound_path(ctx, path, st, ctm);
	if (st) {
		o->stroke_state = fz_keep_stroke_state(ctx, st);
		o->line = line_of(st);
	}
	fz_walk_path(ctx, path, &walker, o);
	return o;
}

static void dev_fill_path(fz_context *c, fz_device *d, const fz_path *path, int even_odd, fz_matrix ctm,
	fz_colorspace *cs, const float *color, float alpha, fz_color_params cp)
{
	in_force_fill = color_of(cs, color);
	add_path(OBJ_PATH, DRAW_PATH | DRAW_FILL | (even_odd ? DRAW_EVENODD : 0), path, NULL, ctm);
	last_filled = path;
}

static void dev_stroke_path(fz_context *c, fz_device *d, const fz_path *path, const fz_stroke_state *st, fz_matrix ctm,
	fz_colorspace *cs, const float *color, float alpha, fz_color_params cp)
{
	struct object *o = &objects[object_count - 1];
	in_force_stroke = color_of(cs, color);
	in_force_line = line_of(st);
	if (last_filled == path && !memcmp(&o->ctm, &ctm, sizeof ctm)) {
		/* One operator (B, b) that fills and strokes: one object. */
		o->mode |= DRAW_STROKE;
		o->stroke = in_force_stroke;
		o->line = in_force_line;
		o->stroke_state = fz_keep_stroke_state(ctx, st);
		o->bbox = fz_bound_path(ctx, path, st, ctm);
		last_filled = NULL;
	} else
		add_path(OBJ_PATH, DRAW_PATH | DRAW_STROKE, path, st, ctm);
}

static void dev_clip_path(fz_context *c, fz_device *d, const fz_path *path, int even_odd, fz_matrix ctm, fz_rect scissor)
{
	add_path(OBJ_BEGIN_CLIP, DRAW_PATH | DRAW_CLIP | (even_odd ? DRAW_EVENODD : 0), path, NULL, ctm);
}

static void dev_clip_stroke_path(fz_context *c, fz_device *d, const fz_path *path, const fz_stroke_state *st, fz_matrix ctm, fz_rect scissor)
{
	add_path(OBJ_BEGIN_CLIP, DRAW_PATH | DRAW_STROKE | DRAW_CLIP, path, st, ctm);
}

/* Family name: the base name without a subset prefix (ABCDEF+) and a style suffix (-Bold, ,Italic). */
static void set_font(struct exn_font *f, fz_font *font, float size)
{
	const char *name = fz_font_name(ctx, font), *plus = strchr(name, '+');
	fz_strlcpy(f->baseName, name, sizeof f->baseName);
	fz_strlcpy(f->familyName, plus && plus - name == 6 ? plus + 1 : name, sizeof f->familyName);
	f->familyName[strcspn(f->familyName, "-,")] = 0;
	f->size = size;
}

/* One object a span; with st, text that is stroked too. */
static void add_text(int kind, int mode, const fz_text *text, const fz_stroke_state *st, fz_matrix ctm)
{
	fz_text_span *span;
	int i;
	for (span = text->head; span; span = span->next) {
		struct object *o = new_object(kind, mode, EXTRACT_TEXT);
		float asc = fz_font_ascender(ctx, span->font), desc = fz_font_descender(ctx, span->font);
		o->text = fz_new_text(ctx);
		o->ctm = ctm;
		o->bbox = fz_empty_rect;
		o->chars = calloc(span->len ? span->len : 1, sizeof *o->chars);
		o->nchars = span->len;
		set_font(&o->font, span->font, fz_matrix_expansion(fz_concat(span->trm, ctm)));
		for (i = 0; i < span->len; i++) {
			fz_text_item *it = &span->items[i];
			fz_matrix trm = span->trm;
			fz_point p = fz_transform_point_xy(it->x, it->y, ctm);
			float adv = it->gid >= 0 ? fz_advance_glyph(ctx, span->font, it->gid, span->wmode) : 0;
			trm.e = it->x;
			trm.f = it->y;
			if (i == 0)
				o->trm = fz_concat(trm, ctm);
			if (it->gid >= 0)
				fz_show_glyph(ctx, o->text, span->font, trm, it->gid, it->ucs, span->wmode, 0, FZ_BIDI_LTR, FZ_LANG_UNSET);
			o->bbox = fz_union_rect(o->bbox, fz_transform_rect(fz_make_rect(0, desc, adv, asc), fz_concat(trm, ctm)));
			o->chars[i] = (struct exn_char){ it->ucs, it->gid, p.x, p.y };
			glyph_not_found += it->gid == 0;
		}
		if (st) {
			o->stroke_state = fz_keep_stroke_state(ctx, st);
			o->line = line_of(st);
		}
	}
}

static void dev_fill_text(fz_context *c, fz_device *d, const fz_text *text, fz_matrix ctm,
	fz_colorspace *cs, const float *color, float alpha, fz_color_params cp)
{
	in_force_fill = color_of(cs, color);
	add_text(OBJ_TEXT, DRAW_TEXT | DRAW_FILL, text, NULL, ctm);
	last_filled = text;
}

static void dev_stroke_text(fz_context *c, fz_device *d, const fz_text *text, const fz_stroke_state *st, fz_matrix ctm,
	fz_colorspace *cs, const float *color, float alpha, fz_color_params cp)
{
	fz_text_span *span;
	int n = 0, i;
	in_force_stroke = color_of(cs, color);
	in_force_line = line_of(st);
	for (span = text->head; span; span = span->next)
		n++;
	if (last_filled != text) {
		add_text(OBJ_TEXT, DRAW_TEXT | DRAW_STROKE, text, st, ctm);
		return;
	}
	/* Text rendering mode 2, filled and stroked: the spans' objects take the stroke. */
	for (i = object_count - n; i < object_count; i++) {
		objects[i].mode |= DRAW_STROKE;
		objects[i].stroke = in_force_stroke;
		objects[i].line = in_force_line;
		objects[i].stroke_state = fz_keep_stroke_state(ctx, st);
	}
	last_filled = NULL;
}

/* A clip made from text: one begin-clip object, with the text of the first span. */
static void clip_text(int mode, const fz_text *text, const fz_stroke_state *st, fz_matrix ctm)
{
	int first = object_count;
	add_text(OBJ_BEGIN_CLIP, mode, text, st, ctm);
	while (object_count > first + 1) {
		struct object *o = &objects[--object_count];
		fz_drop_text(ctx, o->text);
		fz_drop_stroke_state(ctx, o->stroke_state);
		free(o->chars);
	}
	if (object_count == first)
		new_object(OBJ_BEGIN_CLIP, mode, EXTRACT_TEXT);
}

static void dev_clip_text(fz_context *c, fz_device *d, const fz_text *text, fz_matrix ctm, fz_rect scissor)
{
	clip_text(DRAW_TEXT | DRAW_CLIP, text, NULL, ctm);
}

static void dev_clip_stroke_text(fz_context *c, fz_device *d, const fz_text *text, const fz_stroke_state *st, fz_matrix ctm, fz_rect scissor)
{
	clip_text(DRAW_TEXT | DRAW_STROKE | DRAW_CLIP, text, st, ctm);
}

static void dev_ignore_text(fz_context *c, fz_device *d, const fz_text *text, fz_matrix ctm)
{
	add_text(OBJ_TEXT, 0, text, NULL, ctm);
}

static void dev_fill_shade(fz_context *c, fz_device *d, fz_shade *shade, fz_matrix ctm, float alpha, fz_color_params cp)
{
	new_object(OBJ_SHADE, 0, EXTRACT_SHADE)->bbox = fz_bound_shade(ctx, shade, ctm);
}

static void dev_fill_image(fz_context *c, fz_device *d, fz_image *img, fz_matrix ctm, float alpha, fz_color_params cp)
{
	struct object *o = new_object(OBJ_IMAGE, DRAW_IMAGE, EXTRACT_IMAGE);
	o->ctm = o->trm = ctm;
	o->bbox = fz_transform_rect(fz_unit_rect, ctm);
}

static void dev_fill_image_mask(fz_context *c, fz_device *d, fz_image *img, fz_matrix ctm,
	fz_colorspace *cs, const float *color, float alpha, fz_color_params cp)
{
	struct object *o;
	in_force_fill = color_of(cs, color);
	o = new_object(OBJ_IMAGE, DRAW_IMAGE | DRAW_FILL, EXTRACT_MASK);
	o->ctm = o->trm = ctm;
	o->bbox = fz_transform_rect(fz_unit_rect, ctm);
}

static void dev_clip_image_mask(fz_context *c, fz_device *d, fz_image *img, fz_matrix ctm, fz_rect scissor)
{
	struct object *o = new_object(OBJ_BEGIN_CLIP, DRAW_IMAGE | DRAW_CLIP, EXTRACT_MASK);
	o->ctm = o->trm = ctm;
	o->bbox = fz_transform_rect(fz_unit_rect, ctm);
}

static void dev_pop_clip(fz_context *c, fz_device *d)
{
	new_object(OBJ_END_CLIP, DRAW_CLIP, 0);
}

static int dev_begin_tile(fz_context *c, fz_device *d, fz_rect area, fz_rect view, float xstep, float ystep, fz_matrix ctm, int id)
{
	struct object *o = new_object(OBJ_TILE, 0, EXTRACT_TILE);
	o->ctm = o->trm = ctm;
	o->bbox = fz_transform_rect(area, ctm);
	return 0;
}

int ExnOpenPage(int n)
{
	pdf_page *page = NULL;
	fz_device *dev = NULL;
	int ret = MLP_NO_ERROR;
	NEED_PAGE(n);
	free_objects();
	reset_in_force();
	open_page_number = 0;
	fz_var(page);
	fz_var(dev);
	fz_try(ctx) {
		page = pdf_load_page(ctx, doc, n - 1);
		dev = fz_new_device_of_size(ctx, sizeof *dev);
		dev->fill_path = dev_fill_path;
		dev->stroke_path = dev_stroke_path;
		dev->clip_path = dev_clip_path;
		dev->clip_stroke_path = dev_clip_stroke_path;
		dev->fill_text = dev_fill_text;
		dev->stroke_text = dev_stroke_text;
		dev->clip_text = dev_clip_text;
		dev->clip_stroke_text = dev_clip_stroke_text;
		dev->ignore_text = dev_ignore_text;
		dev->fill_shade = dev_fill_shade;
		dev->fill_image = dev_fill_image;
		dev->fill_image_mask = dev_fill_image_mask;
		dev->clip_image_mask = dev_clip_image_mask;
		dev->pop_clip = dev_pop_clip;
		dev->begin_tile = dev_begin_tile;
		pdf_run_page(ctx, page, dev, run_matrix(page, fz_identity), NULL);
		fz_close_device(ctx, dev);
		open_page_number = n;
	}
	fz_always(ctx) {
		fz_drop_device(ctx, dev);
		fz_drop_page(ctx, (fz_page *)page);
	}
	fz_catch(ctx) {
		free_objects();
		ret = MLP_PDF_PARSE_ERROR;
	}
	return ret;
}

void ExnClosePage(void)
{
	if (!initialized)
		return;
	free_objects();
	open_page_number = 0;
}

int ExnSetTextToImage(int flag) { NEED_INIT(); exn.text_to_image = flag != 0; return MLP_NO_ERROR; }
int ExnSetPathToImage(int flag) { NEED_INIT(); exn.path_to_image = flag != 0; return MLP_NO_ERROR; }
int ExnSetPathIgnore(int flag) { NEED_INIT(); exn.path_ignore = flag != 0; return MLP_NO_ERROR; }
int ExnSetClipIgnore(int flag) { NEED_INIT(); exn.clip_ignore = flag != 0; return MLP_NO_ERROR; }
int ExnSetExtractIgnore(int bits) { NEED_INIT(); exn.ignore = bits; return MLP_NO_ERROR; }
int ExnSetExtractNotice(int bits) { NEED_INIT(); exn.notice = bits; return MLP_NO_ERROR; }

static void reset_extractor(void)
{
	exn.notice = 0xffff;
	exn.ignore = exn.path_ignore = exn.clip_ignore = exn.text_to_image = exn.path_to_image = 0;
}

static int passes(struct object *o)
{
	if (o->kind == OBJ_BEGIN_CLIP || o->kind == OBJ_END_CLIP)
		return !exn.clip_ignore;
	if (o->kind == OBJ_PATH && exn.path_ignore)
		return 0;
	return (exn.notice & o->bit) && !(exn.ignore & o->bit);
}

int ExnGetObject(void)
{
	NEED_INIT();
	if (!open_page_number)
		return MLP_FILE_NOT_OPENED;
	fz_drop_pixmap(ctx, pict_pixmap);
	pict_pixmap = NULL;
	while (++current < object_count)
		if (passes(&objects[current]))
			return objects[current].kind;
	current = object_count;
	return 0;
}

static struct object *current_object(void)
{
	return open_page_number && current >= 0 && current < object_count ? &objects[current] : NULL;
}

int ExnGetContentsDrawMode(void)
{
	struct object *o = current_object();
	return o ? o->mode : 0;
}

void *ExnGetGStateFillColorCsp(void) { return current_object() ? &current_object()->fill : &default_fill; }
void *ExnGetGStateStrokeColorCsp(void) { return current_object() ? &current_object()->stroke : &default_fill; }
void *ExnGetGStateLineAttributeCsp(void) { return current_object() ? &current_object()->line : &default_line; }

static struct exn_rect int_rect(fz_rect r)
{
	fz_irect i = fz_irect_from_rect(r);
	return (struct exn_rect){ i.x0, i.y0, i.x1, i.y1 };
}

static struct exn_matrix exn_matrix(fz_matrix m)
{
	return (struct exn_matrix){ m.a, m.b, m.c, m.d, m.e, m.f };
}

static struct object *current_text(void)
{
	struct object *o = current_object();
	return o && o->text ? o : NULL;
}

static struct object *current_path(void)
{
	struct object *o = current_object();
	return o && o->path ? o : NULL;
}

void *ExnGetTextObject(void)
{
	struct object *o = current_text();
	if (!o)
		return NULL;
	text_record = (struct exn_text){ exn_matrix(o->trm), int_rect(o->bbox), o->fill, o->stroke, o->mode, &o->font, o->nchars, o->chars };
	return &text_record;
}

struct exn_rect ExnGetTextRectangle(void)
{
	struct object *o = current_text();
	return o ? int_rect(o->bbox) : (struct exn_rect){ 0 };
}

const void *ExnGetTextFillColorC(void) { return current_text() ? &current_text()->fill : &no_color; }
const void *ExnGetTextStrokeColorC(void) { return current_text() ? &current_text()->stroke : &no_color; }

void *ExnGetPathObject(void)
{
	struct object *o = current_path();
	if (!o)
		return NULL;
	path_record = (struct exn_path){ exn_matrix(o->trm), int_rect(o->bbox), o->fill, o->stroke, o->mode,
		(o->mode & DRAW_EVENODD) != 0, o->ncmds, o->cmds };
	return &path_record;
}

const void *ExnGetPathFillColorC(void) { return current_path() ? &current_path()->fill : &no_color; }
const void *ExnGetPathStrokeColorC(void) { return current_path() ? &current_path()->stroke : &no_color; }

static void rgb_of(const struct exn_color *c, float *rgb)
{
	float v[4] = { c->c, c->m, c->y, c->k };
	rgb[0] = c->r; rgb[1] = c->g; rgb[2] = c->b;
	if (c->colorspace == 3)
		rgb[0] = rgb[1] = rgb[2] = c->gray;
	else if (c->colorspace == 2)
		fz_convert_color(ctx, fz_device_cmyk(ctx), v, fz_device_rgb(ctx), rgb, NULL, fz_default_color_params);
}

/* The object drawn alone, RGBA at the picture resolution, placed in the page image. */
static void *object_pict(struct object *o)
{
	fz_device *dev = NULL;
	fz_matrix m;
	fz_irect area;
	float fill[3], stroke[3];
	int w, h;
	if (!o)
		return NULL;
	if (pict_pixmap)
		return &pict_record;
	if (picture_size(open_page_number, &w, &h, &m))
		return NULL;
	area = fz_round_rect(fz_transform_rect(o->bbox, m));
	if (fz_is_empty_irect(area))
		return NULL;
	rgb_of(&o->fill, fill);
	rgb_of(&o->stroke, stroke);
	fz_var(dev);
	fz_try(ctx) {
		pict_pixmap = fz_new_pixmap_with_bbox(ctx, fz_device_rgb(ctx), area, NULL, 1);
		fz_clear_pixmap(ctx, pict_pixmap);
		dev = fz_new_draw_device(ctx, fz_identity, pict_pixmap);
		m = fz_concat(o->ctm, m);
		if (o->text && o->mode & DRAW_FILL)
			fz_fill_text(ctx, dev, o->text, m, fz_device_rgb(ctx), fill, 1, fz_default_color_params);
		if (o->text && o->mode & DRAW_STROKE)
			fz_stroke_text(ctx, dev, o->text, o->stroke_state, m, fz_device_rgb(ctx), stroke, 1, fz_default_color_params);
		if (o->path && o->mode & DRAW_FILL)
			fz_fill_path(ctx, dev, o->path, o->mode & DRAW_EVENODD, m, fz_device_rgb(ctx), fill, 1, fz_default_color_params);
		if (o->path && o->mode & DRAW_STROKE)
			fz_stroke_path(ctx, dev, o->path, o->stroke_state, m, fz_device_rgb(ctx), stroke, 1, fz_default_color_params);
		fz_close_device(ctx, dev);
	}
	fz_always(ctx)
		fz_drop_device(ctx, dev);
	fz_catch(ctx) {
		fz_drop_pixmap(ctx, pict_pixmap);
		pict_pixmap = NULL;
		return NULL;
	}
	pict_record = (struct exn_pict){ area.x0, area.y0, pict_pixmap->w, pict_pixmap->h, 4, 1, pict_pixmap->samples };
	return &pict_record;
}

void *ExnGetTextPict(void) { return exn.text_to_image ? object_pict(current_text()) : NULL; }
void *ExnGetPathPict(void) { return exn.path_to_image ? object_pict(current_path()) : NULL; }
