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
}

int MlpGetLibraryInfo(int opt, int *data)
{
	NEED_INIT();
	switch (opt) {
	case 1201: *data = license_error; return MLP_NO_ERROR;
	}
	return MLP_INVALID_CMD;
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
