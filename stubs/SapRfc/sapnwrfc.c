/* Stand-in for SAP's NetWeaver RFC library (libsapnwrfc.so): exports only the functions ERPConnect's NwApi
   calls: as a client (connection, function and type descriptions, data containers, tables, RfcInvoke, trace) and
   as a registered RFC server (RfcRegisterServer, RfcInstallGenericServerFunction, RfcListenAndDispatch).
   The "SAP system" behind them is the small stand-in in sapsystem.c. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "sapnwrfc.h"

#ifdef SAPRFC_CLASSIC
#define EXPORT /* built into librfc32.so for its data containers: the NetWeaver API stays unexported there */
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef struct { const SAP_UC *name, *value; } RFC_CONNECTION_PARAMETER;
typedef struct {
	SAP_UC name[31]; unsigned type, direction, nucLength, ucLength, decimals; void *typeDescHandle;
	SAP_UC defaultValue[31], parameterText[80]; unsigned char optional; void *extendedDescription;
} RFC_PARAMETER_DESC;
typedef struct {
	SAP_UC name[31]; unsigned type, nucLength, nucOffset, ucLength, ucOffset, decimals; void *typeDescHandle, *extendedDescription;
} RFC_FIELD_DESC;
typedef struct {
	SAP_UC dest[65], host[101], partnerHost[101], sysNumber[3], sysId[9], client[4], user[13], language[3], trace[2],
		isoLanguage[3], codepage[5], partnerCodepage[5], rfcRole[2], type[2], partnerType[2], rel[5], partnerRel[5],
		kernelRel[5], cpicConvId[9], progName[129], partnerBytesPerChar[2], partnerSystemCodepage[5], partnerIP[16],
		partnerIPv6[46], reserved[17];
} RFC_ATTRIBUTES;

static void to_uc(SAP_UC *out, size_t size, const char *s)
{
	size_t i = 0;
	for (; s && s[i] && i + 1 < size; i++)
		out[i] = (unsigned char)s[i];
	out[i] = 0;
}

static void from_uc(char *out, size_t size, const SAP_UC *s)
{
	size_t i = 0;
	for (; s && s[i] && i + 1 < size; i++)
		out[i] = s[i] < 256 ? (char)s[i] : '?';
	out[i] = 0;
}

void set_error(RFC_ERROR_INFO *e, RFC_RC code, unsigned group, const char *key, const char *message)
{
	if (!e)
		return;
	memset(e, 0, sizeof *e);
	e->code = code;
	e->group = group;
	to_uc(e->key, 128, key);
	to_uc(e->message, 512, message);
}

static int bad(const void *handle, int magic, RFC_ERROR_INFO *e)
{
	if (handle && *(const int *)handle == magic)
		return 0;
	set_error(e, RFC_INVALID_HANDLE, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_HANDLE", "invalid handle");
	return 1;
}

static int bad_container(const void *handle, RFC_ERROR_INFO *e)
{
	return bad(handle, handle && *(const int *)handle == MAGIC_FUNCTION ? MAGIC_FUNCTION : MAGIC_ROW, e);
}

/* ---- descriptions ---- */

static Field *add_field(Field **fields, int *count, int *cap, const SAP_UC *name, unsigned type, unsigned length, void *sub)
{
	if (*count == *cap) {
		*cap = *cap ? *cap * 2 : 8;
		*fields = realloc(*fields, *cap * sizeof(Field));
	}
	Field *f = &(*fields)[(*count)++];
	memset(f, 0, sizeof *f);
	from_uc(f->name, sizeof f->name, name);
	f->type = type;
	f->length = length;
	f->sub = sub;
	return f;
}

EXPORT FuncDesc *RfcCreateFunctionDesc(const SAP_UC *name, RFC_ERROR_INFO *e)
{
	FuncDesc *d = calloc(1, sizeof *d);
	from_uc(d->name, sizeof d->name, name);
	set_error(e, RFC_OK, GROUP_OK, "", "");
	return d;
}

EXPORT RFC_RC RfcAddParameter(FuncDesc *d, const RFC_PARAMETER_DESC *p, RFC_ERROR_INFO *e)
{
	if (!d || !p) {
		set_error(e, RFC_INVALID_PARAMETER, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_PARAMETER", "no description");
		return RFC_INVALID_PARAMETER;
	}
	add_field(&d->fields, &d->count, &d->cap, p->name, p->type, p->ucLength, p->typeDescHandle)->direction = p->direction;
	return RFC_OK;
}

EXPORT RFC_RC RfcDestroyFunctionDesc(FuncDesc *d, RFC_ERROR_INFO *e)
{
	(void)e;
	if (d) {
		free(d->fields);
		free(d);
	}
	return RFC_OK;
}

EXPORT TypeDesc *RfcCreateTypeDesc(const SAP_UC *name, RFC_ERROR_INFO *e)
{
	TypeDesc *t = calloc(1, sizeof *t);
	from_uc(t->name, sizeof t->name, name);
	set_error(e, RFC_OK, GROUP_OK, "", "");
	return t;
}

EXPORT RFC_RC RfcAddTypeField(TypeDesc *t, const RFC_FIELD_DESC *f, RFC_ERROR_INFO *e)
{
	if (!t || !f) {
		set_error(e, RFC_INVALID_PARAMETER, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_PARAMETER", "no type");
		return RFC_INVALID_PARAMETER;
	}
	add_field(&t->fields, &t->count, &t->cap, f->name, f->type, f->ucLength, f->typeDescHandle);
	return RFC_OK;
}

EXPORT RFC_RC RfcSetTypeLength(TypeDesc *t, unsigned nucLength, unsigned ucLength, RFC_ERROR_INFO *e)
{
	(void)t; (void)nucLength; (void)ucLength; (void)e; /* each field keeps its own value here */
	return RFC_OK;
}

EXPORT RFC_RC RfcDestroyTypeDesc(TypeDesc *t, RFC_ERROR_INFO *e)
{
	(void)e;
	if (t) {
		free(t->fields);
		free(t);
	}
	return RFC_OK;
}

/* ---- data containers ---- */

static Table *new_table(TypeDesc *type);

Container *new_container(int magic, FuncDesc *desc, Field *fields, int count)
{
	Container *c = calloc(1, sizeof *c);
	c->magic = magic;
	c->desc = desc;
	c->fields = fields;
	c->count = count;
	c->cells = calloc(count ? count : 1, sizeof(Cell));
	for (int i = 0; i < count; i++) {
		Field *f = &fields[i];
		if (f->type == T_TABLE)
			c->cells[i].table = new_table(f->sub);
		else if (f->type == T_STRUCTURE)
			c->cells[i].structure = new_container(MAGIC_ROW, NULL, f->sub ? f->sub->fields : NULL, f->sub ? f->sub->count : 0);
		else if (f->type != T_STRING && f->type != T_XSTRING) {
			c->cells[i].length = f->length;
			c->cells[i].data = calloc(f->length ? f->length : 1, 1);
		}
	}
	return c;
}

static void free_table(Table *t);

void free_container(Container *c)
{
	if (!c)
		return;
	for (int i = 0; i < c->count; i++) {
		free(c->cells[i].data);
		free_container(c->cells[i].structure);
		free_table(c->cells[i].table);
	}
	free(c->cells);
	c->magic = 0;
	free(c);
}

static Table *new_table(TypeDesc *type)
{
	Table *t = calloc(1, sizeof *t);
	t->magic = MAGIC_TABLE;
	t->type = type;
	return t;
}

Container *append_row(Table *t)
{
	if (t->count == t->cap) {
		t->cap = t->cap ? t->cap * 2 : 16;
		t->rows = realloc(t->rows, t->cap * sizeof(Container *));
	}
	Container *row = new_container(MAGIC_ROW, NULL, t->type ? t->type->fields : NULL, t->type ? t->type->count : 0);
	t->rows[t->count] = row;
	t->current = t->count++;
	return row;
}

void delete_rows(Table *t)
{
	for (unsigned i = 0; i < t->count; i++)
		free_container(t->rows[i]);
	t->count = t->current = 0;
}

static void free_table(Table *t)
{
	if (!t)
		return;
	delete_rows(t);
	free(t->rows);
	t->magic = 0;
	free(t);
}

EXPORT Container *RfcCreateFunction(FuncDesc *d, RFC_ERROR_INFO *e)
{
	if (!d) {
		set_error(e, RFC_INVALID_HANDLE, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_HANDLE", "no function description");
		return NULL;
	}
	set_error(e, RFC_OK, GROUP_OK, "", "");
	return new_container(MAGIC_FUNCTION, d, d->fields, d->count);
}

EXPORT RFC_RC RfcDestroyFunction(Container *f, RFC_ERROR_INFO *e)
{
	if (bad(f, MAGIC_FUNCTION, e))
		return RFC_INVALID_HANDLE;
	free_container(f);
	return RFC_OK;
}

static Cell *cell_at(Container *c, unsigned index, RFC_ERROR_INFO *e)
{
	if (bad_container(c, e))
		return NULL;
	if (index >= (unsigned)c->count) {
		set_error(e, RFC_INVALID_PARAMETER, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_PARAMETER", "index out of range");
		return NULL;
	}
	return &c->cells[index];
}

/* UTF-8 <-> UTF-16 for STRING values (set as UTF-8 bytes, kept as UTF-16) */
static unsigned utf8_to_uc(const unsigned char *s, unsigned n, SAP_UC *out)
{
	unsigned k = 0;
	for (unsigned i = 0; i < n;) {
		unsigned c = s[i], extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= extra ? 0x3F >> extra : 0xFF;
		for (i++; extra && i < n; extra--, i++)
			c = (c << 6) | (s[i] & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			if (out) { out[k] = 0xD800 | (c >> 10); out[k + 1] = 0xDC00 | (c & 0x3FF); }
			k += 2;
		} else {
			if (out) out[k] = c;
			k++;
		}
	}
	return k;
}

static unsigned uc_to_utf8(const SAP_UC *s, unsigned n, unsigned char *out)
{
	unsigned k = 0;
	for (unsigned i = 0; i < n; i++) {
		unsigned c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		unsigned char b[4];
		int m = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
		if (m == 1) b[0] = c;
		else {
			for (int j = m - 1; j > 0; j--, c >>= 6)
				b[j] = 0x80 | (c & 0x3F);
			b[0] = (0xF00 >> m) | c;
		}
		if (out) memcpy(out + k, b, m);
		k += m;
	}
	return k;
}

EXPORT RFC_RC RfcSetBytesByIndex(Container *c, unsigned index, const unsigned char *value, unsigned length, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	unsigned type = c->fields[index].type;
	if (type == T_STRING) {
		free(cell->data);
		cell->length = utf8_to_uc(value, length, NULL) * 2;
		cell->data = malloc(cell->length + 2);
		utf8_to_uc(value, length, (SAP_UC *)cell->data);
	} else if (type == T_XSTRING) {
		free(cell->data);
		cell->data = malloc(length + 1);
		memcpy(cell->data, value, length);
		cell->length = length;
	} else if (cell->data) {
		memset(cell->data, 0, cell->length);
		memcpy(cell->data, value, length < cell->length ? length : cell->length);
	} else {
		set_error(e, RFC_CONVERSION_FAILURE, EXTERNAL_RUNTIME_FAILURE, "RFC_CONVERSION_FAILURE", "not an elementary field");
		return RFC_CONVERSION_FAILURE;
	}
	return RFC_OK;
}

EXPORT RFC_RC RfcGetBytesByIndex(Container *c, unsigned index, unsigned char *buffer, unsigned length, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	if (!cell->data && (cell->structure || cell->table)) {
		set_error(e, RFC_CONVERSION_FAILURE, EXTERNAL_RUNTIME_FAILURE, "RFC_CONVERSION_FAILURE", "not an elementary field");
		return RFC_CONVERSION_FAILURE;
	}
	memset(buffer, 0, length);
	memcpy(buffer, cell->data, cell->length < length ? cell->length : length);
	return RFC_OK;
}

/* For STRING fields the value comes as UTF-8 with its terminating zero counted in xstringLength. */
EXPORT RFC_RC RfcGetXStringByIndex(Container *c, unsigned index, unsigned char *buffer, unsigned length, unsigned *xstringLength, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	int isString = c->fields[index].type == T_STRING;
	unsigned n = isString ? uc_to_utf8((SAP_UC *)cell->data, cell->length / 2, NULL) + 1 : cell->length;
	*xstringLength = n;
	if (n > length) {
		set_error(e, RFC_BUFFER_TOO_SMALL, EXTERNAL_RUNTIME_FAILURE, "RFC_BUFFER_TOO_SMALL", "buffer too small");
		return RFC_BUFFER_TOO_SMALL;
	}
	if (isString) {
		uc_to_utf8((SAP_UC *)cell->data, cell->length / 2, buffer);
		buffer[n - 1] = 0;
	} else if (n)
		memcpy(buffer, cell->data, n);
	return RFC_OK;
}

EXPORT RFC_RC RfcSetStringByIndex(Container *c, unsigned index, const SAP_UC *value, unsigned length, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	unsigned type = c->fields[index].type;
	if (type == T_STRING) {
		free(cell->data);
		cell->data = malloc(length * 2 + 2);
		memcpy(cell->data, value, length * 2);
		cell->length = length * 2;
	} else if (cell->data && (type == T_CHAR || type == T_NUM || type == T_DATE || type == T_TIME)) {
		SAP_UC *chars = (SAP_UC *)cell->data;
		for (unsigned i = 0; i < cell->length / 2; i++)
			chars[i] = i < length ? value[i] : ' ';
	} else {
		set_error(e, RFC_CONVERSION_FAILURE, EXTERNAL_RUNTIME_FAILURE, "RFC_CONVERSION_FAILURE", "field is no character field");
		return RFC_CONVERSION_FAILURE;
	}
	return RFC_OK;
}

EXPORT RFC_RC RfcGetStringByIndex(Container *c, unsigned index, SAP_UC *buffer, unsigned bufferLength, unsigned *stringLength, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	unsigned type = c->fields[index].type;
	if (type != T_STRING && type != T_CHAR && type != T_NUM && type != T_DATE && type != T_TIME) {
		set_error(e, RFC_CONVERSION_FAILURE, EXTERNAL_RUNTIME_FAILURE, "RFC_CONVERSION_FAILURE", "field is no character field");
		return RFC_CONVERSION_FAILURE;
	}
	unsigned n = cell->length / 2;
	*stringLength = n;
	if (n + 1 > bufferLength) {
		set_error(e, RFC_BUFFER_TOO_SMALL, EXTERNAL_RUNTIME_FAILURE, "RFC_BUFFER_TOO_SMALL", "buffer too small");
		return RFC_BUFFER_TOO_SMALL;
	}
	if (n)
		memcpy(buffer, cell->data, n * 2);
	buffer[n] = 0;
	return RFC_OK;
}

EXPORT RFC_RC RfcGetStructureByIndex(Container *c, unsigned index, Container **structure, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	if (!cell->structure) {
		set_error(e, RFC_INVALID_PARAMETER, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_PARAMETER", "field is no structure");
		return RFC_INVALID_PARAMETER;
	}
	*structure = cell->structure;
	return RFC_OK;
}

EXPORT RFC_RC RfcGetTableByIndex(Container *c, unsigned index, Table **table, RFC_ERROR_INFO *e)
{
	Cell *cell = cell_at(c, index, e);
	if (!cell)
		return e->code;
	if (!cell->table) {
		set_error(e, RFC_INVALID_PARAMETER, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_PARAMETER", "field is no table");
		return RFC_INVALID_PARAMETER;
	}
	*table = cell->table;
	return RFC_OK;
}

/* ---- tables ---- */

EXPORT Container *RfcGetCurrentRow(Table *t, RFC_ERROR_INFO *e)
{
	if (bad(t, MAGIC_TABLE, e))
		return NULL;
	if (t->current >= t->count) {
		set_error(e, RFC_TABLE_MOVE_EOF, EXTERNAL_RUNTIME_FAILURE, "RFC_TABLE_MOVE_EOF", "table is empty");
		return NULL;
	}
	return t->rows[t->current];
}

EXPORT RFC_RC RfcMoveTo(Table *t, unsigned index, RFC_ERROR_INFO *e)
{
	if (bad(t, MAGIC_TABLE, e))
		return RFC_INVALID_HANDLE;
	if (index >= t->count) {
		set_error(e, RFC_TABLE_MOVE_EOF, EXTERNAL_RUNTIME_FAILURE, "RFC_TABLE_MOVE_EOF", "row index out of range");
		return RFC_TABLE_MOVE_EOF;
	}
	t->current = index;
	return RFC_OK;
}

EXPORT RFC_RC RfcAppendNewRows(Table *t, unsigned count, RFC_ERROR_INFO *e)
{
	if (bad(t, MAGIC_TABLE, e))
		return RFC_INVALID_HANDLE;
	while (count--)
		append_row(t);
	return RFC_OK;
}

EXPORT RFC_RC RfcDeleteAllRows(Table *t, RFC_ERROR_INFO *e)
{
	if (bad(t, MAGIC_TABLE, e))
		return RFC_INVALID_HANDLE;
	delete_rows(t);
	return RFC_OK;
}

EXPORT RFC_RC RfcGetRowCount(Table *t, unsigned *count, RFC_ERROR_INFO *e)
{
	if (bad(t, MAGIC_TABLE, e))
		return RFC_INVALID_HANDLE;
	*count = t->count;
	return RFC_OK;
}

/* ---- connection and call ---- */

/* The value of the connection parameter named (or of the other name), "" if none. */
static char *parameter(const RFC_CONNECTION_PARAMETER *params, unsigned count, const char *wanted, const char *other, char *value)
{
	char name[32];
	value[0] = 0;
	for (unsigned i = 0; i < count; i++) {
		from_uc(name, sizeof name, params[i].name);
		if (!strcasecmp(name, wanted) || (other && !strcasecmp(name, other)))
			from_uc(value, 101, params[i].value);
	}
	return value;
}

EXPORT Connection *RfcOpenConnection(const RFC_CONNECTION_PARAMETER *params, unsigned count, RFC_ERROR_INFO *e)
{
	char host[101], client[101], user[101], password[101], language[101];
	Connection *c = sap_logon(parameter(params, count, "ASHOST", "MSHOST", host), parameter(params, count, "CLIENT", NULL, client),
		parameter(params, count, "USER", NULL, user), parameter(params, count, "PASSWD", NULL, password), parameter(params, count, "LANG", NULL, language), e);
	if (c) {
		c->magic = MAGIC_CONNECTION;
		set_error(e, RFC_OK, GROUP_OK, "", "");
	}
	return c;
}

EXPORT RFC_RC RfcCloseConnection(Connection *c, RFC_ERROR_INFO *e)
{
	if (bad(c, MAGIC_CONNECTION, e))
		return RFC_INVALID_HANDLE;
	c->magic = 0;
	free(c);
	return RFC_OK;
}

static void attributes(Connection *c, RFC_ATTRIBUTES *a)
{
	memset(a, 0, sizeof *a);
	char one[2] = { c->language[0] ? c->language[0] : 'E', 0 };
	to_uc(a->host, 101, "localhost");
	to_uc(a->partnerHost, 101, sap_value("HOST"));
	to_uc(a->sysNumber, 3, "00");
	to_uc(a->sysId, 9, sap_value("SYSID"));
	to_uc(a->client, 4, c->client);
	to_uc(a->user, 13, c->user);
	to_uc(a->language, 3, one);
	to_uc(a->isoLanguage, 3, c->language);
	to_uc(a->codepage, 5, "4103");
	to_uc(a->partnerCodepage, 5, "4103");
	to_uc(a->partnerSystemCodepage, 5, "4103");
	to_uc(a->partnerBytesPerChar, 2, "2");
	to_uc(a->rfcRole, 2, c->program[0] ? "S" : "C");
	to_uc(a->type, 2, "E");
	to_uc(a->partnerType, 2, "3");
	to_uc(a->rel, 5, "753");
	to_uc(a->partnerRel, 5, sap_value("RELEASE"));
	to_uc(a->kernelRel, 5, sap_value("RELEASE"));
	to_uc(a->cpicConvId, 9, "00000001");
	to_uc(a->partnerIP, 16, "127.0.0.1");
}

EXPORT RFC_RC RfcGetConnectionAttributes(Connection *c, RFC_ATTRIBUTES *a, RFC_ERROR_INFO *e)
{
	if (bad(c, MAGIC_CONNECTION, e))
		return RFC_INVALID_HANDLE;
	attributes(c, a);
	return RFC_OK;
}

EXPORT RFC_RC RfcInvoke(Connection *c, Container *f, RFC_ERROR_INFO *e)
{
	if (bad(c, MAGIC_CONNECTION, e) || bad(f, MAGIC_FUNCTION, e))
		return RFC_INVALID_HANDLE;
	set_error(e, RFC_OK, GROUP_OK, "", "");
	return sap_call(c, f, e);
}

EXPORT RFC_RC RfcSetTraceDir(const SAP_UC *dir, RFC_ERROR_INFO *e)
{
	(void)dir; (void)e; /* the stand-in writes no trace */
	return RFC_OK;
}

EXPORT RFC_RC RfcSetCpicTraceLevel(unsigned level, RFC_ERROR_INFO *e)
{
	(void)level; (void)e;
	return RFC_OK;
}

/* ---- RFC server: registered under the program ID, it answers the calls the SAP stand-in sends (its CALL lines) ---- */

typedef RFC_RC (*RFC_SERVER_FUNCTION)(Connection *rfcHandle, Container *funcHandle, RFC_ERROR_INFO *e);
typedef RFC_RC (*RFC_FUNC_DESC_CALLBACK)(const SAP_UC *functionName, RFC_ATTRIBUTES attributes, FuncDesc **funcDescHandle);
static RFC_SERVER_FUNCTION genericServerFunction;
static RFC_FUNC_DESC_CALLBACK describeFunction;

EXPORT RFC_RC RfcInstallGenericServerFunction(RFC_SERVER_FUNCTION serverFunction, RFC_FUNC_DESC_CALLBACK funcDescProvider, RFC_ERROR_INFO *e)
{
	genericServerFunction = serverFunction;
	describeFunction = funcDescProvider;
	set_error(e, RFC_OK, GROUP_OK, "", "");
	return RFC_OK;
}

EXPORT RFC_RC RfcInstallTransactionHandlers(const SAP_UC *sysId, void *onCheck, void *onCommit, void *onRollback, void *onConfirm, RFC_ERROR_INFO *e)
{
	(void)sysId; (void)onCheck; (void)onCommit; (void)onRollback; (void)onConfirm; /* the stand-in sends no transactional calls */
	set_error(e, RFC_OK, GROUP_OK, "", "");
	return RFC_OK;
}

EXPORT Connection *RfcRegisterServer(const RFC_CONNECTION_PARAMETER *params, unsigned count, RFC_ERROR_INFO *e)
{
	char gateway[101], program[101];
	Connection *c = sap_register(parameter(params, count, "GWHOST", NULL, gateway), parameter(params, count, "PROGRAM_ID", NULL, program), e);
	if (c) {
		c->magic = MAGIC_CONNECTION;
		set_error(e, RFC_OK, GROUP_OK, "", "");
	}
	return c;
}

EXPORT FuncDesc *RfcDescribeFunction(Container *f, RFC_ERROR_INFO *e)
{
	return bad(f, MAGIC_FUNCTION, e) ? NULL : f->desc;
}

EXPORT RFC_RC RfcGetFunctionName(FuncDesc *d, SAP_UC *name, RFC_ERROR_INFO *e)
{
	if (!d) {
		set_error(e, RFC_INVALID_HANDLE, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_HANDLE", "no function description");
		return RFC_INVALID_HANDLE;
	}
	to_uc(name, 31, d->name);
	return RFC_OK;
}

/* Sends the next call of the system to the registered program: its description from the generic description
   callback, the call's values in the import parameters; the system records the exporting parameters and tables
   the server function answers, or the exception. A function without description is a SYSTEM_FAILURE. */
EXPORT RFC_RC RfcListenAndDispatch(Connection *c, int timeout, RFC_ERROR_INFO *e)
{
	(void)timeout; /* nothing arrives while waiting: the calls are there from the start */
	if (bad(c, MAGIC_CONNECTION, e))
		return RFC_INVALID_HANDLE;
	SapCall *call = sap_next_call(c);
	if (!call) {
		set_error(e, RFC_RETRY, GROUP_OK, "RFC_RETRY", "no call arrived");
		return RFC_RETRY;
	}
	call->sent = 1;
	SAP_UC name[31];
	RFC_ATTRIBUTES a;
	FuncDesc *d = NULL;
	to_uc(name, 31, call->function);
	attributes(c, &a);
	if (!describeFunction || describeFunction(name, a, &d) != RFC_OK || !d || !genericServerFunction) {
		char message[128];
		snprintf(message, sizeof message, "Function %s not found", call->function);
		sap_record(call, "", 0, message, "SYSTEM_FAILURE");
		set_error(e, RFC_NOT_FOUND, ABAP_RUNTIME_FAILURE, "RFC_NOT_FOUND", message);
		return RFC_NOT_FOUND;
	}
	Container *f = new_container(MAGIC_FUNCTION, d, d->fields, d->count);
	for (int i = 0; i < f->count; i++)
		if ((f->fields[i].direction & 1) && f->cells[i].data) {
			Container one = { 0, NULL, 1, &f->fields[i], &f->cells[i] };
			put_line(&one, sap_import(call, f->fields[i].name));
		}
	set_error(e, RFC_OK, GROUP_OK, "", "");
	RFC_RC rc = genericServerFunction(c, f, e);
	char key[128], message[512];
	from_uc(key, sizeof key, e->key);
	from_uc(message, sizeof message, e->message);
	if (rc != RFC_OK)
		sap_record(call, "", 0, rc == RFC_ABAP_EXCEPTION ? "" : message, rc == RFC_ABAP_EXCEPTION ? key : "SYSTEM_FAILURE");
	for (int i = 0; rc == RFC_OK && i < f->count; i++) {
		Cell *cell = &f->cells[i];
		Container one = { 0, NULL, 1, &f->fields[i], cell };
		for (unsigned r = 0; (f->fields[i].direction & 2) && r < (cell->table ? cell->table->count : cell->data != NULL); r++) {
			char *value = line_of(cell->table ? cell->table->rows[r] : &one);
			sap_record(call, f->fields[i].name, cell->table ? r + 1 : 0, value, "");
			free(value);
		}
	}
	free_container(f);
	return rc;
}
