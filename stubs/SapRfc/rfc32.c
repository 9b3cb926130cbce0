/* Stand-in for SAP's classic RFC library (librfc32.so): exports only the functions ERPConnect's RFCAPI calls:
   as a client (RfcOpenEx, RfcGetAttributes, RfcCallEx/RfcListen/RfcReceiveEx, RfcLastErrorEx, RfcClose and the
   internal tables It*) and as a registered RFC server (RfcAcceptExt, RfcInstallFunction, RfcListen/RfcDispatch,
   RfcGetNameEx, RfcGetData/RfcSendData, RfcAbort, RfcRaise). A call is handed to the same SAP stand-in
   (sapsystem.c) as the NetWeaver library's. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sapnwrfc.h"

#define EXPORT __attribute__((visibility("default")))
#define MAGIC_ITAB 0x49544142
#define MAX_CONNECTIONS 64

enum { C_OK = 0, C_FAILURE = 1, C_EXCEPTION = 2, C_SYS_EXCEPTION = 3, C_RETRY = 7, C_NOT_FOUND = 13, C_INVALID_HANDLE = 18 };
enum { G_PROGRAM = 101, G_COMMUNICATION = 102, G_LOGON_FAILURE = 103, G_SYSTEM_FAILURE = 104, G_APPLICATION_EXCEPTION = 105 };

typedef struct { const char *name; unsigned nlen, type, leng; void *addr; } RFC_PARAMETER;
typedef struct { const char *name; unsigned nlen, type, leng; void *ithandle; unsigned itmode; int newitab; } RFC_TABLE;
typedef struct { int group; char key[33], message[513]; } RFC_ERROR_INFO_EX;
typedef struct {
	char dest[65], own_host[101], partner_host[101], systnr[3], sysid[9], client[4], user[13], language[2], trace[1],
		ISO_language[3], own_codepage[5], partner_codepage[5], rfc_role[1], own_type[1], own_rel[5], partner_type[1],
		partner_rel[5], kernel_rel[5], CPIC_convid[9], password_state[1], own_codepage_pcs[5], pcs[2],
		real_partner_codepage[5], progname[41], reserved[161];
} RFC_ATTRIBUTES;

typedef struct { int magic; unsigned leng, count, cap; unsigned char *rows; } Itab;

/* A call sent by RfcCallEx and run when its results are received (RfcReceiveEx). */
typedef struct { FuncDesc desc; TypeDesc *types; int ntypes; unsigned char **values; } Pending;

static Connection *connections[MAX_CONNECTIONS];
static Pending *pending[MAX_CONNECTIONS];

/* A call the system sends to a program registered on a handle (RfcDispatch), and the internal tables
   RfcGetData made for it. */
typedef struct { SapCall *call; Itab *tables[16]; int ntables; } Incoming;
static Incoming incoming[MAX_CONNECTIONS];
typedef unsigned (*RFC_ONCALL)(unsigned handle);
static struct { char name[31]; RFC_ONCALL function; } installed[16];
static int ninstalled;
static __thread RFC_ERROR_INFO_EX lastError;
static __thread int hasLastError;
static __thread char exceptionKey[128];

static void set_last(int group, const SAP_UC *key, const SAP_UC *message)
{
	memset(&lastError, 0, sizeof lastError);
	lastError.group = group;
	for (int i = 0; key && key[i] && i < 32; i++)
		lastError.key[i] = (char)key[i];
	for (int i = 0; message && message[i] && i < 512; i++)
		lastError.message[i] = (char)message[i];
	hasLastError = 1;
}

static Connection *connection_of(unsigned handle)
{
	return handle && handle <= MAX_CONNECTIONS ? connections[handle - 1] : NULL;
}

static unsigned new_handle(Connection *c)
{
	for (unsigned i = 0; c && i < MAX_CONNECTIONS; i++)
		if (!connections[i]) {
			connections[i] = c;
			return i + 1;
		}
	return 0;
}

EXPORT void RfcInit(void)
{
}

/* connectParam: KEY=value pairs split by blanks; a value in quotes may hold blanks, \" and \\. */
EXPORT unsigned RfcOpenEx(const char *connectParam, RFC_ERROR_INFO_EX *errorInfo)
{
	char host[101] = "", client[101] = "", user[101] = "", password[101] = "", language[101] = "";
	for (const char *p = connectParam ? connectParam : ""; *p;) {
		char key[32] = "", value[101] = "";
		size_t k = 0, v = 0;
		while (*p == ' ')
			p++;
		while (*p && *p != '=' && *p != ' ')
			key[k < sizeof key - 1 ? k++ : k] = *p++;
		if (*p == '=' && *++p == '"') {
			for (p++; *p && *p != '"'; p++) {
				if (*p == '\\' && p[1])
					p++;
				value[v < sizeof value - 1 ? v++ : v] = *p;
			}
			if (*p)
				p++;
		} else
			while (*p && *p != ' ')
				value[v < sizeof value - 1 ? v++ : v] = *p++;
		char *target = !strcmp(key, "ASHOST") || !strcmp(key, "MSHOST") ? host : !strcmp(key, "CLIENT") ? client
			: !strcmp(key, "USER") ? user : !strcmp(key, "PASSWD") ? password : !strcmp(key, "LANG") ? language : NULL;
		if (target)
			snprintf(target, 101, "%s", value);
	}
	RFC_ERROR_INFO e;
	Connection *c = sap_logon(host, client, user, password, language, &e);
	unsigned handle = new_handle(c);
	if (!handle) {
		set_last(e.group == LOGON_FAILURE ? G_LOGON_FAILURE : G_COMMUNICATION, e.key, e.message);
		if (c)
			free(c);
		if (errorInfo)
			*errorInfo = lastError;
	}
	return handle;
}

static void set_text(char *field, size_t size, const char *value)
{
	snprintf(field, size, "%s", value);
}

EXPORT int RfcGetAttributes(unsigned handle, RFC_ATTRIBUTES *a)
{
	Connection *c = connection_of(handle);
	if (!c)
		return 1;
	memset(a, 0, sizeof *a);
	char one[2] = { c->language[0] ? c->language[0] : 'E', 0 };
	set_text(a->own_host, sizeof a->own_host, "localhost");
	set_text(a->partner_host, sizeof a->partner_host, sap_value("HOST"));
	set_text(a->systnr, sizeof a->systnr, "00");
	set_text(a->sysid, sizeof a->sysid, sap_value("SYSID"));
	set_text(a->client, sizeof a->client, c->client);
	set_text(a->user, sizeof a->user, c->user);
	set_text(a->language, sizeof a->language, one);
	set_text(a->ISO_language, sizeof a->ISO_language, c->language);
	set_text(a->own_codepage, sizeof a->own_codepage, "4103");
	set_text(a->partner_codepage, sizeof a->partner_codepage, "4103");
	set_text(a->real_partner_codepage, sizeof a->real_partner_codepage, "4103");
	set_text(a->own_rel, sizeof a->own_rel, "640");
	set_text(a->partner_rel, sizeof a->partner_rel, sap_value("RELEASE"));
	set_text(a->kernel_rel, sizeof a->kernel_rel, sap_value("RELEASE"));
	set_text(a->CPIC_convid, sizeof a->CPIC_convid, "00000001");
	return 0;
}

static void free_pending(unsigned handle)
{
	Pending *p = pending[handle - 1];
	if (!p)
		return;
	for (int i = 0; i < p->desc.count; i++)
		free(p->values[i]);
	for (int i = 0; i < p->ntypes; i++)
		free(p->types[i].fields);
	free(p->types);
	free(p->values);
	free(p->desc.fields);
	free(p);
	pending[handle - 1] = NULL;
}

EXPORT void RfcClose(unsigned handle)
{
	if (!connection_of(handle))
		return;
	free_pending(handle);
	free(connections[handle - 1]);
	connections[handle - 1] = NULL;
}

static Field *add(Pending *p, const char *name, unsigned nlen, unsigned type, unsigned leng)
{
	if (p->desc.count == p->desc.cap) {
		p->desc.cap = p->desc.cap ? 2 * p->desc.cap : 16;
		p->desc.fields = realloc(p->desc.fields, p->desc.cap * sizeof(Field));
		p->values = realloc(p->values, p->desc.cap * sizeof(unsigned char *));
	}
	Field *f = &p->desc.fields[p->desc.count];
	memset(f, 0, sizeof *f);
	memcpy(f->name, name, nlen < sizeof f->name - 1 ? nlen : sizeof f->name - 1);
	f->type = type;
	f->length = leng;
	p->values[p->desc.count++] = NULL;
	return f;
}

/* Sends the call: the function name, the exporting values (BYTE) and the tables (their internal tables). */
EXPORT unsigned RfcCallEx(unsigned handle, const char *function, RFC_PARAMETER *exporting, RFC_PARAMETER *changing, RFC_TABLE *tables)
{
	(void)changing;
	if (!connection_of(handle))
		return C_INVALID_HANDLE;
	free_pending(handle);
	Pending *p = pending[handle - 1] = calloc(1, sizeof(Pending));
	snprintf(p->desc.name, sizeof p->desc.name, "%s", function ? function : "");
	for (RFC_PARAMETER *e = exporting; e && e->name; e++)
		if (e->type == T_BYTE) {
			add(p, e->name, e->nlen, T_BYTE, e->leng);
			p->values[p->desc.count - 1] = malloc(e->leng + 1);
			memcpy(p->values[p->desc.count - 1], e->addr, e->leng);
		}
	int ntables = 0;
	for (RFC_TABLE *t = tables; t && t->name; t++)
		ntables++;
	p->types = calloc(ntables ? ntables : 1, sizeof(TypeDesc));
	for (RFC_TABLE *t = tables; t && t->name; t++) {
		TypeDesc *type = &p->types[p->ntypes++];
		type->count = type->cap = 1;
		type->fields = calloc(1, sizeof(Field));
		type->fields[0].type = T_BYTE;
		type->fields[0].length = t->leng;
		add(p, t->name, t->nlen, T_TABLE, 0)->sub = type;
	}
	return C_OK;
}

/* A client: whether the answer to its call is there; a registered program: whether a call of the system is. */
EXPORT unsigned RfcListen(unsigned handle)
{
	Connection *c = connection_of(handle);
	if (!c)
		return C_INVALID_HANDLE;
	return pending[handle - 1] || sap_next_call(c) ? C_OK : C_RETRY;
}

static Cell *cell_named(Container *f, const char *name, unsigned nlen)
{
	for (int i = 0; i < f->count; i++)
		if (strlen(f->fields[i].name) == nlen && !memcmp(f->fields[i].name, name, nlen))
			return &f->cells[i];
	return NULL;
}

static void append(Itab *it, const unsigned char *src, unsigned len)
{
	if (it->count == it->cap) {
		it->cap = it->cap ? 2 * it->cap : 16;
		it->rows = realloc(it->rows, (size_t)it->cap * it->leng);
	}
	unsigned char *row = it->rows + (size_t)it->count++ * it->leng;
	memset(row, 0, it->leng);
	memcpy(row, src, len < it->leng ? len : it->leng);
}

/* Runs the call sent before and receives its importing values (BYTE) and tables. */
EXPORT unsigned RfcReceiveEx(unsigned handle, RFC_PARAMETER *importing, RFC_PARAMETER *changing, RFC_TABLE *tables, char **exception)
{
	(void)changing;
	Connection *c = connection_of(handle);
	Pending *p = c ? pending[handle - 1] : NULL;
	if (exception)
		*exception = NULL;
	if (!p)
		return c ? C_FAILURE : C_INVALID_HANDLE;
	int exports = p->desc.count;
	for (RFC_PARAMETER *i = importing; i && i->name; i++)
		if (i->type == T_BYTE)
			add(p, i->name, i->nlen, T_BYTE, i->leng);
	Container *f = new_container(MAGIC_FUNCTION, &p->desc, p->desc.fields, p->desc.count);
	for (int i = 0; i < exports; i++) {
		if (p->values[i])
			memcpy(f->cells[i].data, p->values[i], f->cells[i].length);
		else { /* a table: its rows from the internal table */
			Itab *it = NULL;
			for (RFC_TABLE *t = tables; t && t->name && !it; t++)
				if (t->nlen == strlen(p->desc.fields[i].name) && !memcmp(t->name, p->desc.fields[i].name, t->nlen))
					it = t->ithandle;
			for (unsigned r = 0; it && r < it->count; r++) {
				Container *row = append_row(f->cells[i].table);
				memcpy(row->cells[0].data, it->rows + (size_t)r * it->leng, row->cells[0].length < it->leng ? row->cells[0].length : it->leng);
			}
		}
	}
	RFC_ERROR_INFO e;
	memset(&e, 0, sizeof e);
	RFC_RC rc = sap_call(c, f, &e);
	unsigned result = C_OK;
	if (rc == RFC_ABAP_EXCEPTION) {
		for (int i = 0; i < 127; i++)
			exceptionKey[i] = (char)e.key[i];
		set_last(G_APPLICATION_EXCEPTION, e.key, e.message);
		if (exception)
			*exception = exceptionKey;
		result = C_EXCEPTION;
	} else if (rc != RFC_OK) {
		set_last(G_SYSTEM_FAILURE, e.key, e.message);
		result = C_SYS_EXCEPTION;
	} else {
		for (RFC_PARAMETER *i = importing; i && i->name; i++) {
			Cell *cell = i->type == T_BYTE ? cell_named(f, i->name, i->nlen) : NULL;
			if (cell && cell->data)
				memcpy(i->addr, cell->data, cell->length < i->leng ? cell->length : i->leng);
		}
		for (RFC_TABLE *t = tables; t && t->name; t++) {
			Cell *cell = cell_named(f, t->name, t->nlen);
			Itab *it = t->ithandle;
			if (!cell || !cell->table || !it || it->magic != MAGIC_ITAB)
				continue;
			it->count = 0;
			for (unsigned r = 0; r < cell->table->count; r++)
				append(it, cell->table->rows[r]->cells[0].data, cell->table->rows[r]->cells[0].length);
		}
	}
	free_container(f);
	free_pending(handle);
	return result;
}

EXPORT int RfcLastErrorEx(RFC_ERROR_INFO_EX *errorInfo)
{
	if (!hasLastError)
		return 1;
	*errorInfo = lastError;
	return 0;
}

EXPORT unsigned RfcResetTraceDir(const char *dir)
{
	(void)dir; /* the stand-in writes no trace */
	return C_OK;
}

/* ---- internal tables (rows of a fixed length, numbered from 1) ---- */

EXPORT Itab *ItCreate(const char *name, unsigned leng, unsigned occu, unsigned memo)
{
	(void)name; (void)occu; (void)memo;
	Itab *it = calloc(1, sizeof *it);
	it->magic = MAGIC_ITAB;
	it->leng = leng;
	return it;
}

EXPORT int ItDelete(Itab *it)
{
	if (!it || it->magic != MAGIC_ITAB)
		return -1;
	it->magic = 0;
	free(it->rows);
	free(it);
	return 0;
}

EXPORT unsigned ItFill(Itab *it)
{
	return it && it->magic == MAGIC_ITAB ? it->count : 0;
}

EXPORT int ItAppendRow(Itab *it, const unsigned char *src, unsigned len)
{
	if (!it || it->magic != MAGIC_ITAB)
		return -1;
	append(it, src, len);
	return 0;
}

EXPORT int ItCopyRow(Itab *it, unsigned line, unsigned char *dest, unsigned len)
{
	if (!it || it->magic != MAGIC_ITAB)
		return -1;
	if (line < 1 || line > it->count)
		return 1;
	memset(dest, 0, len);
	memcpy(dest, it->rows + (size_t)(line - 1) * it->leng, len < it->leng ? len : it->leng);
	return 0;
}

EXPORT int ItUpdateRow(Itab *it, unsigned line, const unsigned char *src, unsigned len)
{
	if (!it || it->magic != MAGIC_ITAB)
		return -1;
	if (line < 1 || line > it->count)
		return 1;
	unsigned char *row = it->rows + (size_t)(line - 1) * it->leng;
	memset(row, 0, it->leng);
	memcpy(row, src, len < it->leng ? len : it->leng);
	return 0;
}

EXPORT int ItDeleteRow(Itab *it, unsigned line)
{
	if (!it || it->magic != MAGIC_ITAB)
		return -1;
	if (line < 1 || line > it->count)
		return 1;
	memmove(it->rows + (size_t)(line - 1) * it->leng, it->rows + (size_t)line * it->leng, (size_t)(it->count - line) * it->leng);
	it->count--;
	return 0;
}

/* ---- RFC server: registered under the program ID (-a), it answers the calls the SAP stand-in sends (its CALL lines) ---- */

/* commandLine: -aPROGRAM_ID -gGATEWAY_HOST -xGATEWAY_SERVICE [...] */
EXPORT unsigned RfcAcceptExt(const char *commandLine)
{
	char program[65] = "", gateway[101] = "";
	for (const char *p = commandLine ? commandLine : ""; *p; p++)
		if (*p == '-' && (p[1] == 'a' || p[1] == 'g') && (p == commandLine || p[-1] == ' '))
			snprintf(p[1] == 'a' ? program : gateway, p[1] == 'a' ? sizeof program : sizeof gateway, "%.*s", (int)strcspn(p + 2, " "), p + 2);
	RFC_ERROR_INFO e;
	Connection *c = sap_register(gateway, program, &e);
	unsigned handle = new_handle(c);
	if (!handle) {
		set_last(G_COMMUNICATION, e.key, e.message);
		free(c);
	}
	return handle;
}

EXPORT void RfcInstallFunction(const char *name, RFC_ONCALL function, const char *docu)
{
	(void)docu;
	if (ninstalled < 16) {
		snprintf(installed[ninstalled].name, sizeof installed[ninstalled].name, "%s", name);
		installed[ninstalled++].function = function;
	}
}

EXPORT void RfcInstallTransactionControl(void *onCheckTid, void *onCommit, void *onRollback, void *onConfirmTid)
{
	(void)onCheckTid; (void)onCommit; (void)onRollback; (void)onConfirmTid; /* the stand-in sends no transactional calls */
}

EXPORT unsigned RfcSetCodePage(unsigned handle, const char *codepage)
{
	return connection_of(handle) && codepage && !strcmp(codepage, "4103") ? C_OK : C_FAILURE; /* a Unicode system */
}

/* Sends the next call of the system to the program registered on handle: to the function installed under its
   name, or under %%USER_GLOBAL_SERVER. */
EXPORT unsigned RfcDispatch(unsigned handle)
{
	Connection *c = connection_of(handle);
	SapCall *call = c ? sap_next_call(c) : NULL;
	if (!call)
		return c ? C_RETRY : C_INVALID_HANDLE;
	call->sent = 1;
	RFC_ONCALL function = NULL;
	for (int i = 0; i < ninstalled; i++)
		if (!strcmp(installed[i].name, call->function) || (!function && !strcmp(installed[i].name, "%%USER_GLOBAL_SERVER")))
			function = installed[i].function;
	Incoming *in = &incoming[handle - 1];
	in->call = call;
	unsigned rc = function ? function(handle) : C_NOT_FOUND;
	if (!function)
		sap_record(call, "", 0, "Function not installed", "SYSTEM_FAILURE");
	while (in->ntables)
		ItDelete(in->tables[--in->ntables]);
	in->call = NULL;
	return rc;
}

static SapCall *call_of(unsigned handle)
{
	return connection_of(handle) ? incoming[handle - 1].call : NULL;
}

/* bytes as one fixed-length value of length bytes, for put_line and line_of */
#define ONE_VALUE(one, bytes, length) \
	Field field = { "", T_BYTE, length, 0, NULL }; \
	Cell cell = { bytes, length, NULL, NULL }; \
	Container one = { 0, NULL, 1, &field, &cell }

/* Records a value (line 0) or table row (line from 1) of the program's answer as characters. */
static void record(SapCall *call, const char *name, unsigned line, unsigned char *bytes, unsigned length)
{
	ONE_VALUE(one, bytes, length);
	char *value = line_of(&one);
	sap_record(call, name, line, value, "");
	free(value);
}

EXPORT unsigned RfcGetNameEx(unsigned handle, char *name)
{
	SapCall *call = call_of(handle);
	if (!call)
		return connection_of(handle) ? C_FAILURE : C_INVALID_HANDLE;
	snprintf(name, 31, "%s", call->function);
	return C_OK;
}

/* The call's values in the importing parameters (characters), and new internal tables for its tables. */
EXPORT unsigned RfcGetData(unsigned handle, RFC_PARAMETER *importing, RFC_TABLE *tables)
{
	SapCall *call = call_of(handle);
	char name[31];
	if (!call)
		return connection_of(handle) ? C_FAILURE : C_INVALID_HANDLE;
	for (RFC_PARAMETER *p = importing; p && p->name; p++)
		if (p->type == T_BYTE) {
			ONE_VALUE(one, p->addr, p->leng);
			snprintf(name, sizeof name, "%.*s", (int)p->nlen, p->name);
			put_line(&one, sap_import(call, name));
		}
	for (RFC_TABLE *t = tables; t && t->name && incoming[handle - 1].ntables < 16; t++)
		t->ithandle = incoming[handle - 1].tables[incoming[handle - 1].ntables++] = ItCreate(t->name, t->leng, 0, 0);
	return C_OK;
}

/* The program's answer: the system records the exporting values and the rows of the tables. */
EXPORT unsigned RfcSendData(unsigned handle, RFC_PARAMETER *exporting, RFC_TABLE *tables)
{
	SapCall *call = call_of(handle);
	char name[31];
	if (!call)
		return connection_of(handle) ? C_FAILURE : C_INVALID_HANDLE;
	for (RFC_PARAMETER *p = exporting; p && p->name; p++)
		if (p->type == T_BYTE) {
			snprintf(name, sizeof name, "%.*s", (int)p->nlen, p->name);
			record(call, name, 0, p->addr, p->leng);
		}
	for (RFC_TABLE *t = tables; t && t->name; t++) {
		Itab *it = t->ithandle;
		snprintf(name, sizeof name, "%.*s", (int)t->nlen, t->name);
		for (unsigned r = 0; it && it->magic == MAGIC_ITAB && r < it->count; r++)
			record(call, name, r + 1, it->rows + (size_t)r * it->leng, it->leng);
	}
	return C_OK;
}

EXPORT unsigned RfcAbort(unsigned handle, const char *text)
{
	SapCall *call = call_of(handle);
	if (call)
		sap_record(call, "", 0, text ? text : "", "SYSTEM_FAILURE");
	return connection_of(handle) ? C_OK : C_INVALID_HANDLE;
}

EXPORT unsigned RfcRaise(unsigned handle, const char *exception)
{
	SapCall *call = call_of(handle);
	if (call)
		sap_record(call, "", 0, "", exception ? exception : "");
	return connection_of(handle) ? C_OK : C_INVALID_HANDLE;
}
