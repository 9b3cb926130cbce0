/* The SAP stand-in behind libsapnwrfc.so: a Unicode SAP system (codepage 4103) that holds its users, its
   dictionary (tables and structures: field descriptions and rows), the interfaces of its function modules and
   the names of its RFC_READ_TABLE-compatible function modules as data (SapSystem.txt beside the library, or
   the file named by SAPNWRFC_STANDIN_DATA), and answers RFC_READ_TABLE (and those names), DDIF_FIELDINFO_GET,
   RFC_GET_FUNCTION_INTERFACE, RFC_PING, the lookups named by ANSWER lines (the BW metadata BAPIs
   BAPI_MDPROVIDER_*, IDOCTYPE_READ_COMPLETE) and MDX statements on InfoCubes (BAPI_MDDATASET_*, RSR_MDX_*:
   aggregated over the cube's fact table) from that data. It sends the calls of its CALL lines to the programs
   registered under their program IDs and records their answers in the table RFC_SERVER_ANSWERS. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sapnwrfc.h"

#define MAX_FIELDS 64

typedef struct { char name[31], datatype[5], text[61]; char type; int leng, decimals, key; } DField;
typedef struct { char name[31], text[61]; int structure, nfields, nrows, caprows; DField fields[MAX_FIELDS]; char **values; } DTable;

static DTable *tables;
static int ntables;
static struct { char name[31]; int width; } functions[16];
static int nfunctions;
static struct { char client[4], user[13], password[41]; } users[16];
typedef struct { char paramclass[2], name[31], tabname[31], exid[2], optional[2], defaultValue[22], text[80]; int leng, decimals; } DParam;
static struct { char name[31], like[31]; int nparams; DParam params[24]; } interfaces[32];
static int ninterfaces;
static struct { char function[31], param[31], table[31], exception[31]; } answers[32];
static int nanswers;
static int nusers;
static SapCall calls[16];
static int ncalls;
static char sysid[9] = "NPL", host[101] = "localhost", release[5] = "750", loaded[512];
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER; /* one call at a time, and answers recorded between them */

/* ---- the data file ---- */

static char *trim(char *s)
{
	while (isspace((unsigned char)*s))
		s++;
	char *end = s + strlen(s);
	while (end > s && isspace((unsigned char)end[-1]))
		*--end = 0;
	return s;
}

/* Splits s at '|' into at most max trimmed parts. */
static int split(char *s, char **parts, int max)
{
	int n = 0;
	while (n < max) {
		char *bar = strchr(s, '|');
		if (bar)
			*bar = 0;
		parts[n++] = trim(s);
		if (!bar)
			break;
		s = bar + 1;
	}
	return n;
}

static DTable *find_table(const char *name);

static void add_row(DTable *t, char **parts, int n)
{
	if (t->nrows == t->caprows) {
		t->caprows = t->caprows ? 2 * t->caprows : 16;
		t->values = realloc(t->values, (size_t)t->caprows * t->nfields * sizeof(char *));
	}
	for (int i = 0; i < t->nfields; i++)
		t->values[t->nrows * t->nfields + i] = strdup(i < n ? parts[i] : "");
	t->nrows++;
}

static char abap_type(const char *datatype)
{
	static const char *map[][2] = { { "NUMC", "N" }, { "DATS", "D" }, { "TIMS", "T" }, { "CURR", "P" }, { "DEC", "P" },
		{ "QUAN", "P" }, { "INT4", "I" } };
	for (size_t i = 0; i < sizeof map / sizeof map[0]; i++)
		if (!strcmp(map[i][0], datatype))
			return map[i][1][0];
	return 'C'; /* CHAR, CLNT, CUKY, UNIT, LANG */
}

static void load(void)
{
	char path[512];
	const char *env = getenv("SAPNWRFC_STANDIN_DATA");
	Dl_info info;
	if (env && *env)
		snprintf(path, sizeof path, "%s", env);
	else if (dladdr((void *)load, &info) && info.dli_fname) {
		snprintf(path, sizeof path, "%s", info.dli_fname);
		char *slash = strrchr(path, '/');
		snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "SapSystem.txt");
	}
	FILE *file = fopen(path, "r");
	if (!file)
		return;
	char buffer[4096], *parts[MAX_FIELDS];
	DTable *t = NULL;
	while (fgets(buffer, sizeof buffer, file)) {
		char *line = trim(buffer), *rest = line;
		if (!*line || *line == '#')
			continue;
		while (*rest && !isspace((unsigned char)*rest))
			rest++;
		if (*rest)
			*rest++ = 0;
		int n = split(rest, parts, MAX_FIELDS);
		if (!strcmp(line, "SYSTEM") && n >= 3) {
			snprintf(sysid, sizeof sysid, "%s", parts[0]);
			snprintf(host, sizeof host, "%s", parts[1]);
			snprintf(release, sizeof release, "%s", parts[2]);
		} else if (!strcmp(line, "USER") && n >= 3 && nusers < 16) {
			snprintf(users[nusers].client, 4, "%s", parts[0]);
			snprintf(users[nusers].user, 13, "%s", parts[1]);
			snprintf(users[nusers++].password, 41, "%s", parts[2]);
		} else if (!strcmp(line, "READ_TABLE") && n >= 2 && nfunctions < 16) {
			snprintf(functions[nfunctions].name, 31, "%s", parts[0]);
			functions[nfunctions++].width = atoi(parts[1]);
		} else if (!strcmp(line, "FUNCTION") && n >= 1 && ninterfaces < 32) {
			snprintf(interfaces[ninterfaces].name, 31, "%s", parts[0]);
			snprintf(interfaces[ninterfaces++].like, 31, "%s", n > 1 ? parts[1] : "");
		} else if (!strcmp(line, "PARAM") && ninterfaces && n >= 9 && interfaces[ninterfaces - 1].nparams < 24) {
			DParam *p = &interfaces[ninterfaces - 1].params[interfaces[ninterfaces - 1].nparams++];
			snprintf(p->paramclass, 2, "%s", parts[0]);
			snprintf(p->name, 31, "%s", parts[1]);
			snprintf(p->tabname, 31, "%s", parts[2]);
			snprintf(p->exid, 2, "%s", parts[3]);
			p->leng = atoi(parts[4]);
			p->decimals = atoi(parts[5]);
			snprintf(p->optional, 2, "%s", parts[6]);
			snprintf(p->defaultValue, 22, "%s", parts[7]);
			snprintf(p->text, 80, "%s", parts[8]);
		} else if (!strcmp(line, "ANSWER") && n >= 3 && nanswers < 32) {
			snprintf(answers[nanswers].function, 31, "%s", parts[0]);
			snprintf(answers[nanswers].param, 31, "%s", parts[1]);
			snprintf(answers[nanswers].table, 31, "%s", parts[2]);
			snprintf(answers[nanswers++].exception, 31, "%s", n > 3 ? parts[3] : "");
		} else if ((!strcmp(line, "TABLE") || !strcmp(line, "STRUCTURE")) && n >= 1) {
			DTable *like = n > 2 ? find_table(parts[2]) : NULL;
			int likeIndex = like ? (int)(like - tables) : -1;
			tables = realloc(tables, (ntables + 1) * sizeof(DTable));
			t = memset(&tables[ntables++], 0, sizeof(DTable));
			snprintf(t->name, 31, "%s", parts[0]);
			snprintf(t->text, 61, "%s", n > 1 ? parts[1] : "");
			t->structure = line[0] == 'S';
			if (likeIndex >= 0) { /* the fields of a structure */
				t->nfields = tables[likeIndex].nfields;
				memcpy(t->fields, tables[likeIndex].fields, sizeof t->fields);
			}
		} else if (!strcmp(line, "FIELD") && t && n >= 6 && t->nfields < MAX_FIELDS) {
			DField *f = &t->fields[t->nfields++];
			snprintf(f->name, 31, "%s", parts[0]);
			snprintf(f->datatype, 5, "%s", parts[1]);
			f->type = abap_type(f->datatype);
			f->leng = atoi(parts[2]);
			f->decimals = atoi(parts[3]);
			f->key = parts[4][0] == 'X';
			snprintf(f->text, 61, "%s", parts[5]);
		} else if (!strcmp(line, "ROW") && t) {
			add_row(t, parts, n);
		} else if (!strcmp(line, "CALL") && n >= 2 && ncalls < 16) {
			SapCall *call = &calls[ncalls++];
			snprintf(call->program, sizeof call->program, "%s", parts[0]);
			snprintf(call->function, sizeof call->function, "%s", parts[1]);
			for (int i = 2; i < n && call->nvalues < 8; i++) {
				char *equals = strchr(parts[i], '=');
				if (!equals)
					continue;
				*equals = 0;
				snprintf(call->names[call->nvalues], 31, "%s", trim(parts[i]));
				snprintf(call->values[call->nvalues++], 256, "%s", trim(equals + 1));
			}
		}
	}
	fclose(file);
	snprintf(loaded, sizeof loaded, "%s", path);
}

static DTable *find_table(const char *name)
{
	for (int i = 0; i < ntables; i++)
		if (!strcmp(tables[i].name, name))
			return &tables[i];
	return NULL;
}

static int field_index(DTable *t, const char *name)
{
	const char *tilde = strchr(name, '~'); /* TABLE~FIELD */
	if (tilde)
		name = tilde + 1;
	for (int i = 0; i < t->nfields; i++)
		if (!strcmp(t->fields[i].name, name))
			return i;
	return -1;
}

const char *sap_value(const char *what)
{
	pthread_once(&once, load);
	return !strcmp(what, "SYSID") ? sysid : !strcmp(what, "HOST") ? host : release;
}

/* Whether the system (its data) is there and partner names its host. */
static int reached(const char *partner, RFC_ERROR_INFO *e)
{
	char message[256];
	pthread_once(&once, load);
	if (!*loaded) {
		set_error(e, RFC_COMMUNICATION_FAILURE, COMMUNICATION_FAILURE, "RFC_COMMUNICATION_FAILURE", "SAP stand-in: no SapSystem.txt beside the library (or at SAPNWRFC_STANDIN_DATA)");
		return 0;
	}
	if (*partner && strcasecmp(partner, host)) {
		snprintf(message, sizeof message, "partner '%s:sapgw00' not reached", partner);
		set_error(e, RFC_COMMUNICATION_FAILURE, COMMUNICATION_FAILURE, "RFC_COMMUNICATION_FAILURE", message);
		return 0;
	}
	return 1;
}

Connection *sap_logon(const char *partner, const char *client, const char *user, const char *password, const char *language, RFC_ERROR_INFO *e)
{
	char message[256];
	if (!reached(partner, e))
		return NULL;
	int clientKnown = 0;
	for (int i = 0; i < nusers; i++) {
		if (strcmp(users[i].client, client))
			continue;
		clientKnown = 1;
		if (!strcasecmp(users[i].user, user) && !strcmp(users[i].password, password)) {
			Connection *c = calloc(1, sizeof *c);
			snprintf(c->client, sizeof c->client, "%s", client);
			snprintf(c->user, sizeof c->user, "%s", users[i].user);
			snprintf(c->language, sizeof c->language, "%s", *language ? language : "EN");
			for (char *p = c->user; *p; p++)
				*p = toupper((unsigned char)*p);
			return c;
		}
	}
	if (clientKnown)
		snprintf(message, sizeof message, "Name or password is incorrect (repeat logon)");
	else
		snprintf(message, sizeof message, "Client %s is not available in this system", client);
	set_error(e, RFC_LOGON_FAILURE, LOGON_FAILURE, "RFC_LOGON_FAILURE", message);
	return NULL;
}

/* ---- parameters: fixed-length values are UTF-16LE characters (codepage 4103) ---- */

static int param_index(Container *f, const char *name)
{
	for (int i = 0; i < f->count; i++)
		if (!strcmp(f->fields[i].name, name))
			return i;
	return -1;
}

/* The characters of all fixed-length fields of a container, one after the other (malloc'd). */
char *line_of(Container *c)
{
	unsigned length = 0, k = 0;
	for (int i = 0; i < c->count; i++)
		length += c->cells[i].data ? c->cells[i].length / 2 : 0;
	char *s = malloc(length + 1);
	for (int i = 0; i < c->count; i++) {
		const unsigned char *d = c->cells[i].data;
		for (unsigned j = 0; d && j + 1 < c->cells[i].length; j += 2) {
			unsigned ch = d[j] | (d[j + 1] << 8);
			s[k++] = ch == 0 ? ' ' : ch < 256 ? (char)ch : '?';
		}
	}
	s[k] = 0;
	return s;
}

void put_line(Container *c, const char *s)
{
	size_t n = strlen(s), k = 0;
	for (int i = 0; i < c->count; i++) {
		unsigned char *d = c->cells[i].data;
		for (unsigned j = 0; d && j + 1 < c->cells[i].length; j += 2, k++) {
			unsigned char ch = k < n ? (unsigned char)s[k] : ' ';
			d[j] = ch;
			d[j + 1] = 0;
		}
	}
}

static void get_param(Container *f, const char *name, char *out, size_t size)
{
	int i = param_index(f, name);
	out[0] = 0;
	if (i < 0 || !f->cells[i].data)
		return;
	Container one = { 0, NULL, 1, &f->fields[i], &f->cells[i] };
	char *s = line_of(&one);
	snprintf(out, size, "%s", s);
	free(s);
	char *end = out + strlen(out);
	while (end > out && end[-1] == ' ')
		*--end = 0;
}

static void set_param(Container *f, const char *name, const char *value)
{
	int i = param_index(f, name);
	if (i >= 0 && f->cells[i].data) {
		Container one = { 0, NULL, 1, &f->fields[i], &f->cells[i] };
		put_line(&one, value);
	}
}

static int get_int(Container *f, const char *name)
{
	int i = param_index(f, name);
	if (i < 0 || !f->cells[i].data)
		return 0;
	if (f->fields[i].type == T_INT || f->cells[i].length == 4) {
		const unsigned char *d = f->cells[i].data;
		return (int)(d[0] | d[1] << 8 | d[2] << 16 | (unsigned)d[3] << 24);
	}
	char text[32];
	get_param(f, name, text, sizeof text);
	return atoi(text);
}

static Table *table_param(Container *f, const char *name)
{
	int i = param_index(f, name);
	return i < 0 ? NULL : f->cells[i].table;
}

static RFC_RC abap_exception(RFC_ERROR_INFO *e, const char *key)
{
	set_error(e, RFC_ABAP_EXCEPTION, ABAP_APPLICATION_FAILURE, key, key);
	return RFC_ABAP_EXCEPTION;
}

/* ---- WHERE clause (the ABAP Open SQL subset of dynamic WHERE conditions) ---- */

enum { K_END, K_WORD, K_STRING, K_OP, K_LEFT, K_RIGHT, K_COMMA };
typedef struct { int kind; char text[256]; } Token;
typedef struct { Token *tokens; int count, pos, error; DTable *table; char **row; } Where;

static int tokenize(const char *s, Where *w)
{
	w->tokens = calloc(strlen(s) + 1, sizeof(Token));
	w->count = 0;
	while (*s) {
		Token *t = &w->tokens[w->count];
		size_t n = 0;
		if (*s == ' ') { s++; continue; }
		if (*s == '\'') {
			for (s++;; s++) {
				if (!*s)
					return 0;
				if (*s == '\'' && s[1] == '\'')
					s++;
				else if (*s == '\'')
					break;
				if (n < sizeof t->text - 1)
					t->text[n++] = *s;
			}
			s++;
			t->kind = K_STRING;
		} else if (*s == '(' || *s == ')' || *s == ',') {
			t->kind = *s == '(' ? K_LEFT : *s == ')' ? K_RIGHT : K_COMMA;
			t->text[n++] = *s++;
		} else if (strchr("<>=", *s)) {
			t->kind = K_OP;
			t->text[n++] = *s++;
			if ((t->text[0] != '=' && *s == '=') || (t->text[0] == '<' && *s == '>'))
				t->text[n++] = *s++;
		} else {
			t->kind = K_WORD;
			while (*s && !strchr(" ()',<>=", *s))
				t->text[n < sizeof t->text - 1 ? n++ : n] = toupper((unsigned char)*s++);
		}
		t->text[n] = 0;
		w->count++;
	}
	return 1;
}

static Token *peek(Where *w) { static Token end = { K_END, "" }; return w->pos < w->count ? &w->tokens[w->pos] : &end; }
static int word(Where *w, const char *keyword) { Token *t = peek(w); return t->kind == K_WORD && !strcmp(t->text, keyword) && ++w->pos; }
static Token *next(Where *w) { Token *t = peek(w); if (t->kind == K_END) w->error = 1; else w->pos++; return t; }

static int numeric(char type) { return type == 'N' || type == 'P' || type == 'I'; }

/* ABAP comparison: numbers by value, characters as if padded with blanks. */
static int compare(char type, const char *a, const char *b)
{
	if (numeric(type)) {
		double x = strtod(a, NULL), y = strtod(b, NULL);
		return x < y ? -1 : x > y;
	}
	for (;; a += !!*a, b += !!*b) {
		unsigned char x = *a ? *a : ' ', y = *b ? *b : ' ';
		if (x != y)
			return x < y ? -1 : 1;
		if (!*a && !*b)
			return 0;
	}
}

static int like(const char *s, const char *p)
{
	if (!*p)
		return !*s || strspn(s, " ") == strlen(s);
	if (*p == '%')
		return like(s, p + 1) || (*s && like(s + 1, p));
	return *s && (*p == '_' || *p == *s) && like(s + 1, p + 1);
}

/* A literal, or the value of another field of the row. */
static const char *operand(Where *w)
{
	Token *t = next(w);
	if (t->kind == K_STRING)
		return t->text;
	if (t->kind == K_WORD) {
		int i = field_index(w->table, t->text);
		if (i >= 0)
			return w->row ? w->row[i] : "";
		char *end;
		strtod(t->text, &end);
		if (!*end)
			return t->text;
	}
	w->error = 1;
	return "";
}

static int expression(Where *w);

static int condition(Where *w)
{
	if (word(w, "NOT"))
		return !condition(w);
	if (peek(w)->kind == K_LEFT) {
		w->pos++;
		int value = expression(w);
		if (next(w)->kind != K_RIGHT)
			w->error = 1;
		return value;
	}
	Token *name = next(w);
	int i = name->kind == K_WORD ? field_index(w->table, name->text) : -1;
	if (i < 0) {
		w->error = 1;
		return 0;
	}
	char type = w->table->fields[i].type;
	const char *value = w->row ? w->row[i] : "";
	int negate = word(w, "NOT"), result = 0;
	if (word(w, "LIKE"))
		result = like(value, operand(w));
	else if (word(w, "IN")) {
		if (next(w)->kind != K_LEFT)
			w->error = 1;
		do
			result |= !compare(type, value, operand(w));
		while (!w->error && peek(w)->kind == K_COMMA && ++w->pos);
		if (next(w)->kind != K_RIGHT)
			w->error = 1;
	} else if (word(w, "BETWEEN")) {
		const char *low = operand(w);
		if (!word(w, "AND"))
			w->error = 1;
		result = compare(type, value, low) >= 0 && compare(type, value, operand(w)) <= 0;
	} else if (word(w, "IS")) {
		negate = word(w, "NOT");
		if (!word(w, "NULL"))
			w->error = 1;
		result = 0; /* the stand-in's columns are never NULL */
	} else {
		static const char *ops[][2] = { { "=", "EQ" }, { "<>", "NE" }, { "<", "LT" }, { ">", "GT" }, { "<=", "LE" }, { ">=", "GE" } };
		Token *op = next(w);
		int k = 0;
		while (k < 6 && strcmp(op->text, ops[k][op->kind == K_WORD]))
			k++;
		if (k == 6 || (op->kind != K_OP && op->kind != K_WORD)) {
			w->error = 1;
			return 0;
		}
		int c = compare(type, value, operand(w));
		result = k == 0 ? c == 0 : k == 1 ? c != 0 : k == 2 ? c < 0 : k == 3 ? c > 0 : k == 4 ? c <= 0 : c >= 0;
	}
	return negate ? !result : result;
}

static int conjunction(Where *w)
{
	int value = condition(w);
	while (!w->error && word(w, "AND"))
		value &= condition(w);
	return value;
}

static int expression(Where *w)
{
	int value = conjunction(w);
	while (!w->error && word(w, "OR"))
		value |= conjunction(w);
	return value;
}

static int matches(Where *w, char **row)
{
	if (!w->count)
		return 1;
	w->pos = 0;
	w->row = row;
	int value = expression(w);
	if (w->pos != w->count)
		w->error = 1;
	return value && !w->error;
}

/* ---- function modules ---- */

static int output_length(const DField *f)
{
	switch (f->type) {
	case 'P': return f->leng + (f->decimals > 0 ? 2 : 1);
	case 'I': return 11;
	default: return f->leng;
	}
}

/* Places value into line[offset, offset+length): numbers right-aligned (NUMC with zeros), the rest left-aligned. */
static void place(char *line, int offset, int length, const char *value, char type)
{
	int n = (int)strlen(value);
	if (n > length)
		n = length;
	if (type == 'N' || type == 'P' || type == 'I') {
		memset(line + offset, type == 'N' ? '0' : ' ', length - n);
		memcpy(line + offset + length - n, value, n);
	} else {
		memcpy(line + offset, value, n);
		memset(line + offset + n, ' ', length - n);
	}
}

static int client_row(DTable *t, int r, Connection *c)
{
	return strcmp(t->fields[0].datatype, "CLNT") || !strcmp(t->values[r * t->nfields], c->client);
}

static RFC_RC read_table(Connection *c, Container *f, int width, RFC_ERROR_INFO *e)
{
	char name[64], delimiter[4], noData[4], number[32];
	get_param(f, "QUERY_TABLE", name, sizeof name);
	DTable *t = find_table(name);
	if (!t || t->structure)
		return abap_exception(e, "TABLE_NOT_AVAILABLE");
	get_param(f, "DELIMITER", delimiter, sizeof delimiter);
	get_param(f, "NO_DATA", noData, sizeof noData);
	int skips = get_int(f, "ROWSKIPS"), count = get_int(f, "ROWCOUNT"), gap = delimiter[0] && delimiter[0] != ' ';
	Table *options = table_param(f, "OPTIONS"), *fields = table_param(f, "FIELDS"), *data = table_param(f, "DATA");

	int selection[MAX_FIELDS], selected = 0, offsets[MAX_FIELDS], lengths[MAX_FIELDS], position = 0;
	for (unsigned r = 0; fields && r < fields->count && selected < MAX_FIELDS; r++) {
		char *line = line_of(fields->rows[r]);
		line[line[0] ? strcspn(line, " ") : 0] = 0;
		if (line[0] && (selection[selected++] = field_index(t, line)) < 0) {
			free(line);
			return abap_exception(e, "FIELD_NOT_VALID");
		}
		free(line);
	}
	if (!selected)
		for (; selected < t->nfields; selected++)
			selection[selected] = selected;
	for (int i = 0; i < selected; i++) {
		offsets[i] = position;
		lengths[i] = output_length(&t->fields[selection[i]]);
		position += lengths[i] + gap;
	}
	if (position - gap > width)
		return abap_exception(e, "DATA_BUFFER_EXCEEDED");

	char *clause = calloc(1, 1);
	for (unsigned r = 0; options && r < options->count; r++) { /* the lines with their trailing blanks, one after the other */
		char *line = line_of(options->rows[r]);
		clause = realloc(clause, strlen(clause) + strlen(line) + 1);
		strcat(clause, line);
		free(line);
	}
	Where where = { 0 };
	where.table = t;
	int valid = tokenize(clause, &where);
	free(clause);
	if (valid)
		matches(&where, NULL);
	if (!valid || where.error) {
		free(where.tokens);
		return abap_exception(e, "OPTION_NOT_VALID");
	}

	if (fields) {
		delete_rows(fields);
		for (int i = 0; i < selected; i++) {
			DField *d = &t->fields[selection[i]];
			char line[104], type[2] = { d->type, 0 };
			place(line, 0, 30, d->name, 'C');
			snprintf(number, sizeof number, "%d", offsets[i]);
			place(line, 30, 6, number, 'N');
			snprintf(number, sizeof number, "%d", lengths[i]);
			place(line, 36, 6, number, 'N');
			place(line, 42, 1, type, 'C');
			place(line, 43, 60, d->text, 'C');
			line[103] = 0;
			put_line(append_row(fields), line);
		}
	}
	if (data && noData[0] != 'X') {
		char *line = malloc(position + 1);
		delete_rows(data);
		for (int r = 0, found = 0; r < t->nrows && (count <= 0 || found < skips + count); r++) {
			char **row = &t->values[r * t->nfields];
			if (!client_row(t, r, c) || !matches(&where, row) || found++ < skips)
				continue;
			memset(line, delimiter[0] ? delimiter[0] : ' ', position);
			for (int i = 0; i < selected; i++)
				place(line, offsets[i], lengths[i], row[selection[i]], t->fields[selection[i]].type);
			line[position - gap] = 0;
			put_line(append_row(data), line);
		}
		free(line);
	}
	free(where.tokens);
	return RFC_OK;
}

/* ---- rows laid out as the dictionary describes a structure (Unicode: 2 bytes a character) ---- */

static int byte_length(char type, int leng)
{
	return type == 'P' ? leng / 2 + 1 : type == 'I' ? 4 : type == 'X' ? leng : 2 * leng;
}

static int alignment(char type)
{
	return type == 'I' ? 4 : type == 'P' || type == 'X' ? 1 : 2;
}

/* The byte offsets of the fields of s; returns the length of a row. */
static int layout(DTable *s, int *offsets)
{
	int offset = 0, most = 1;
	for (int i = 0; i < s->nfields; i++) {
		int a = alignment(s->fields[i].type);
		most = a > most ? a : most;
		offsets[i] = offset = (offset + a - 1) / a * a;
		offset += byte_length(s->fields[i].type, s->fields[i].leng);
	}
	return (offset + most - 1) / most * most;
}

static void write_value(unsigned char *p, const DField *f, const char *value)
{
	int length = byte_length(f->type, f->leng);
	if (f->type == 'I') {
		unsigned v = (unsigned)atoi(value);
		for (int i = 0; i < 4; i++)
			p[i] = (unsigned char)(v >> (8 * i));
	} else if (f->type == 'P') { /* packed decimal: digits in nibbles, sign in the last */
		double v = strtod(value, NULL);
		for (int i = 0; i < f->decimals; i++)
			v *= 10;
		unsigned long long digits = (unsigned long long)(v < 0 ? -v + 0.5 : v + 0.5);
		memset(p, 0, length);
		p[length - 1] = v < 0 ? 0x0D : 0x0C;
		for (int nibble = 1; digits && nibble < 2 * length; nibble++, digits /= 10)
			p[length - 1 - nibble / 2] |= (digits % 10) << (nibble % 2 ? 4 : 0);
	} else if (f->type == 'X') {
		memset(p, 0, length);
	} else {
		char *chars = malloc(f->leng + 1);
		place(chars, 0, f->leng, value, f->type);
		for (int i = 0; i < f->leng; i++) {
			p[2 * i] = (unsigned char)chars[i];
			p[2 * i + 1] = 0;
		}
		free(chars);
	}
}

/* Fills the fixed-length fields of a row (or of one parameter) with bytes, one field after the other. */
static void put_bytes(Container *c, const unsigned char *bytes, int size)
{
	for (int i = 0, k = 0; i < c->count; i++) {
		unsigned char *d = c->cells[i].data;
		for (unsigned j = 0; d && j < c->cells[i].length; j++, k++)
			d[j] = k < size ? bytes[k] : 0;
	}
}

/* Appends a row of structure s to t: the value of each field comes from names/values (blank if not named). */
static int structure_row(DTable *s, const char **names, const char **values, int count, unsigned char **row)
{
	int offsets[MAX_FIELDS], size = layout(s, offsets);
	*row = calloc(size ? size : 1, 1);
	for (int i = 0; i < s->nfields; i++) {
		const char *value = "";
		for (int k = 0; k < count; k++)
			if (!strcmp(names[k], s->fields[i].name))
				value = values[k];
		write_value(*row + offsets[i], &s->fields[i], value);
	}
	return size;
}

/* Fills a row (or one parameter) with a row of structure s (see structure_row). */
static void put_structure(Container *c, DTable *s, const char **names, const char **values, int count)
{
	unsigned char *bytes;
	int size = structure_row(s, names, values, count, &bytes);
	put_bytes(c, bytes, size);
	free(bytes);
}

/* DDIF_FIELDINFO_GET: the fields of a table or structure as rows of DFIES. */
static RFC_RC fieldinfo_get(Container *f, RFC_ERROR_INFO *e)
{
	char name[64], only[64], numbers[6][16], type[2] = { 0, 0 };
	get_param(f, "TABNAME", name, sizeof name);
	get_param(f, "FIELDNAME", only, sizeof only);
	DTable *t = find_table(name), *dfies = find_table("DFIES");
	if (!t || !dfies)
		return abap_exception(e, "NOT_FOUND");
	set_param(f, "DDOBJTYPE", t->structure ? "INTTAB" : "TRANSP");
	Table *table = table_param(f, "DFIES_TAB");
	int wa = param_index(f, "DFIES_WA"), offsets[MAX_FIELDS];
	if (table)
		delete_rows(table);
	layout(t, offsets);
	for (int i = 0; i < t->nfields; i++) {
		DField *d = &t->fields[i];
		if (only[0] && strcmp(only, d->name))
			continue;
		snprintf(numbers[0], 16, "%d", i + 1);
		snprintf(numbers[1], 16, "%d", offsets[i]);
		snprintf(numbers[2], 16, "%d", d->leng);
		snprintf(numbers[3], 16, "%d", byte_length(d->type, d->leng));
		snprintf(numbers[4], 16, "%d", d->type == 'D' ? 10 : d->type == 'T' ? 8 : output_length(d));
		snprintf(numbers[5], 16, "%d", d->decimals);
		type[0] = d->type;
		const char *names[] = { "TABNAME", "FIELDNAME", "LANGU", "POSITION", "OFFSET", "LENG", "INTLEN", "OUTPUTLEN", "DECIMALS",
			"DATATYPE", "INTTYPE", "FIELDTEXT", "REPTEXT", "SCRTEXT_S", "SCRTEXT_M", "SCRTEXT_L", "KEYFLAG", "LFIELDNAME" };
		const char *values[] = { t->name, d->name, "E", numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5],
			d->datatype, type, d->text, d->text, d->text, d->text, d->text, d->key ? "X" : "", d->name };
		unsigned char *row;
		int size = structure_row(dfies, names, values, 18, &row);
		if (table)
			put_bytes(append_row(table), row, size);
		if (wa >= 0 && f->cells[wa].data) {
			Container one = { 0, NULL, 1, &f->fields[wa], &f->cells[wa] };
			put_bytes(&one, row, size);
		}
		free(row);
	}
	return RFC_OK;
}

/* RFC_GET_FUNCTION_INTERFACE: the parameters of a function module as rows of RFC_FUNINT. */
static RFC_RC function_interface(Container *f, RFC_ERROR_INFO *e)
{
	char name[64], numbers[3][16];
	get_param(f, "FUNCNAME", name, sizeof name);
	int i = 0;
	while (i < ninterfaces && strcmp(interfaces[i].name, name))
		i++;
	for (int k = 0; i < ninterfaces && interfaces[i].like[0] && k < ninterfaces; k++)
		if (!strcmp(interfaces[k].name, interfaces[i].like))
			i = k;
	DTable *funint = find_table("RFC_FUNINT");
	if (i == ninterfaces || !funint)
		return abap_exception(e, "FU_NOT_FOUND");
	Table *params = table_param(f, "PARAMS");
	if (!params)
		return RFC_OK;
	delete_rows(params);
	for (int k = 0; k < interfaces[i].nparams; k++) {
		DParam *p = &interfaces[i].params[k];
		DTable *structure = find_table(p->tabname);
		int offsets[MAX_FIELDS], length = p->exid[0] && strchr("uh", p->exid[0]) ? (structure ? layout(structure, offsets) : 0)
			: p->exid[0] && strchr("gy", p->exid[0]) ? 0 : byte_length(p->exid[0], p->leng);
		snprintf(numbers[0], 16, "%d", k + 1);
		snprintf(numbers[1], 16, "%d", length);
		snprintf(numbers[2], 16, "%d", p->decimals);
		const char *names[] = { "PARAMCLASS", "PARAMETER", "TABNAME", "EXID", "POSITION", "INTLENGTH", "DECIMALS", "DEFAULT", "PARAMTEXT", "OPTIONAL" };
		const char *values[] = { p->paramclass, p->name, p->tabname, p->exid, numbers[0], numbers[1], numbers[2], p->defaultValue, p->text, p->optional };
		unsigned char *row;
		int size = structure_row(funint, names, values, 10, &row);
		put_bytes(append_row(params), row, size);
		free(row);
	}
	return RFC_OK;
}

/* The parameter of a function module's interface (following FUNCTION name|like). */
static DParam *interface_param(const char *function, const char *param)
{
	for (int i = 0, hops = 0; i < ninterfaces && hops < 4; i++) {
		if (strcmp(interfaces[i].name, function))
			continue;
		if (interfaces[i].like[0]) {
			function = interfaces[i].like;
			i = -1;
			hops++;
			continue;
		}
		for (int k = 0; k < interfaces[i].nparams; k++)
			if (!strcmp(interfaces[i].params[k].name, param))
				return &interfaces[i].params[k];
		return NULL;
	}
	return NULL;
}

/* A function module that answers a table (or structure) parameter with rows of a data table (ANSWER lines): the
   rows whose fields named like the call's character import parameters hold their (non-blank) values, laid out by
   the parameter's structure; if none does, the ANSWER line's exception (if any) is raised. */
static RFC_RC answer(Connection *c, Container *f, int k, RFC_ERROR_INFO *e)
{
	DTable *t = find_table(answers[k].table);
	Table *out = table_param(f, answers[k].param);
	int wa = out ? -1 : param_index(f, answers[k].param);
	if (!t)
		return abap_exception(e, "NOT_FOUND");
	DParam *p = interface_param(f->desc->name, answers[k].param);
	DTable *s = p ? find_table(p->tabname) : NULL;
	const char *names[MAX_FIELDS];
	char filters[MAX_FIELDS][64];
	for (int i = 0; i < t->nfields; i++) {
		names[i] = t->fields[i].name;
		DParam *import = interface_param(f->desc->name, names[i]);
		filters[i][0] = 0;
		if (import && import->paramclass[0] == 'I' && import->exid[0] == 'C')
			get_param(f, names[i], filters[i], sizeof filters[i]);
	}
	if (out)
		delete_rows(out);
	int found = 0;
	for (int r = 0; r < t->nrows; r++) {
		const char **row = (const char **)&t->values[r * t->nfields];
		int match = client_row(t, r, c);
		for (int i = 0; match && i < t->nfields; i++)
			match = !filters[i][0] || !compare('C', row[i], filters[i]);
		if (!match)
			continue;
		unsigned char *bytes;
		int size = structure_row(s ? s : t, names, row, t->nfields, &bytes);
		if (out)
			put_bytes(append_row(out), bytes, size);
		else if (wa >= 0 && f->cells[wa].data) {
			Container one = { 0, NULL, 1, &f->fields[wa], &f->cells[wa] };
			put_bytes(&one, bytes, size);
		}
		free(bytes);
		found++;
		if (!out)
			break;
	}
	return !found && answers[k].exception[0] ? abap_exception(e, answers[k].exception) : RFC_OK;
}

/* ---- MDX on InfoCubes (BAPI_MDDATASET_*, RSR_MDX_*): the statements of ERPConnect's MDXExecuter, computed over
   the cube's fact table /BI0/F<cube> (/BIC/F<cube> for customer cubes), whose fields are named like the cube's
   characteristics and key figures ---- */

enum { M_END, M_NAME, M_WORD, M_PUNCT };
typedef struct { int kind; char text[64]; } MToken;
typedef struct { MToken *t; int pos; } Mdx;
typedef struct { char variable[64], dimension[64], op[3], low[64], high[64]; int field, exclude; } Filter;

/* A data set: the measures on the columns, the characteristics on the rows and the variables' ranges of the
   statement; after SELECT_DATA the row tuples (a fact row of each) and the sums of the measures (by cell ordinal). */
typedef struct {
	int used, nmeasures, ndims, nfilters, ntuples, measureFields[8], dimFields[8], *tuples;
	char cube[64], measures[8][64], dims[8][64];
	Filter filters[8];
	DTable *facts;
	double *sums;
} Dataset;
static Dataset datasets[8];

static int mdx_tokens(const char *s, MToken *t, int max)
{
	int n = 0;
	while (*s && n < max - 1) {
		size_t k = 0;
		if (isspace((unsigned char)*s)) {
			s++;
			continue;
		}
		if (*s == '[') {
			for (s++; *s && *s != ']'; s++)
				t[n].text[k < 63 ? k++ : k] = *s;
			s += !!*s;
			t[n].kind = M_NAME;
		} else if (strchr("{}(),.:<>=", *s)) {
			t[n].kind = M_PUNCT;
			do
				t[n].text[k++] = *s++;
			while (k < 2 && *s && strchr("<>=", *s) && strchr("<>", t[n].text[0]));
		} else {
			t[n].kind = M_WORD;
			for (; *s && !isspace((unsigned char)*s) && !strchr("[]{}(),.:<>=", *s); s++)
				t[n].text[k < 63 ? k++ : k] = *s;
		}
		t[n++].text[k] = 0;
	}
	t[n].kind = M_END;
	return n;
}

static int is(Mdx *m, const char *text)
{
	if (m->t[m->pos].kind == M_END || strcasecmp(m->t[m->pos].text, text))
		return 0;
	m->pos++;
	return 1;
}

/* A dotted name ([A].[B].WORD): the number of its parts. */
static int chain(Mdx *m, char parts[][64], int max)
{
	int n = 0;
	do {
		MToken *t = &m->t[m->pos];
		if (t->kind != M_NAME && t->kind != M_WORD)
			return n;
		if (n < max)
			snprintf(parts[n++], 64, "%s", t->text);
		m->pos++;
	} while (is(m, "."));
	return n;
}

/* [DIM].[LEVEL].MEMBERS, or CROSSJOIN(set, set). */
static int member_set(Mdx *m, Dataset *d)
{
	char parts[4][64];
	if (is(m, "CROSSJOIN"))
		return is(m, "(") && member_set(m, d) && is(m, ",") && member_set(m, d) && is(m, ")");
	int n = chain(m, parts, 4);
	if (n < 2 || strcasecmp(parts[n - 1], "MEMBERS") || d->ndims == 8)
		return 0;
	snprintf(d->dims[d->ndims++], 64, "%s", parts[0]);
	return 1;
}

/* SELECT {measures} ON COLUMNS [, NON EMPTY set [DIMENSION PROPERTIES ...] ON ROWS] FROM [cube]
   [SAP VARIABLES [var] INCLUDING|EXCLUDING [op] value[:value] ...]: NULL, or what is wrong. */
static const char *parse(Dataset *d, MToken *tokens)
{
	Mdx m = { tokens, 0 };
	char parts[4][64];
	if (!is(&m, "SELECT") || !is(&m, "{"))
		return "SELECT { expected";
	while (!is(&m, "}")) {
		if (chain(&m, parts, 4) != 2 || strcasecmp(parts[0], "Measures") || d->nmeasures == 8)
			return "[Measures].[key figure] expected";
		snprintf(d->measures[d->nmeasures++], 64, "%s", parts[1]);
		is(&m, ",");
	}
	if (!is(&m, "ON") || !is(&m, "COLUMNS"))
		return "ON COLUMNS expected";
	if (is(&m, ",")) {
		if (is(&m, "NON") && !is(&m, "EMPTY"))
			return "NON EMPTY expected";
		if (!member_set(&m, d))
			return "members of characteristics expected on the rows";
		if (is(&m, "DIMENSION") && is(&m, "PROPERTIES"))
			while (chain(&m, parts, 4) && is(&m, ","))
				; /* member properties: no part of the cells */
		if (!is(&m, "ON") || !is(&m, "ROWS"))
			return "ON ROWS expected";
	}
	if (!is(&m, "FROM") || chain(&m, parts, 4) != 1)
		return "FROM [cube] expected";
	snprintf(d->cube, 64, "%s", parts[0]);
	if (is(&m, "SAP") && !is(&m, "VARIABLES"))
		return "SAP VARIABLES expected";
	while (m.t[m.pos].kind == M_NAME && d->nfilters < 8) {
		Filter *f = memset(&d->filters[d->nfilters], 0, sizeof(Filter));
		snprintf(f->variable, 64, "%s", m.t[m.pos++].text);
		f->exclude = is(&m, "EXCLUDING");
		if (!f->exclude && !is(&m, "INCLUDING"))
			return "INCLUDING or EXCLUDING expected";
		if (m.t[m.pos].kind == M_PUNCT && strchr("<>=", m.t[m.pos].text[0]))
			snprintf(f->op, 3, "%.2s", m.t[m.pos++].text);
		int n = chain(&m, parts, 4);
		snprintf(f->dimension, 64, "%s", n > 1 ? parts[0] : "");
		snprintf(f->low, 64, "%s", n ? parts[n - 1] : "");
		if (is(&m, ":") && (n = chain(&m, parts, 4)))
			snprintf(f->high, 64, "%s", parts[n - 1]);
		if (!n)
			return "value of a variable expected";
		d->nfilters += f->dimension[0] != 0; /* a member restricts its characteristic; a number restricts no facts */
	}
	return m.t[m.pos].kind == M_END ? NULL : "end of statement expected";
}

/* The fact table of the cube and the fields of the statement's characteristics and key figures. */
static const char *resolve(Dataset *d)
{
	static char message[160];
	const char *cube = d->cube + (d->cube[0] == '$');
	snprintf(message, sizeof message, "/BI%c/F%.*s", isdigit((unsigned char)cube[0]) ? '0' : 'C', (int)strcspn(cube, "/"), cube);
	if (!(d->facts = find_table(message))) {
		snprintf(message, sizeof message, "InfoCube %s does not exist", d->cube);
		return message;
	}
	for (int i = 0; i < d->nmeasures + d->ndims + d->nfilters; i++) {
		const char *name = i < d->nmeasures ? d->measures[i] : i < d->nmeasures + d->ndims ? d->dims[i - d->nmeasures]
			: d->filters[i - d->nmeasures - d->ndims].dimension;
		int *field = i < d->nmeasures ? &d->measureFields[i] : i < d->nmeasures + d->ndims ? &d->dimFields[i - d->nmeasures]
			: &d->filters[i - d->nmeasures - d->ndims].field;
		if ((*field = field_index(d->facts, name)) < 0) {
			snprintf(message, sizeof message, "%s is no characteristic or key figure of InfoCube %s", name, d->cube);
			return message;
		}
	}
	return NULL;
}

static const char *fact(Dataset *d, int row, int field)
{
	return d->facts->values[row * d->facts->nfields + field];
}

/* Orders fact rows by the characteristics on the rows. */
static int tuple_compare(Dataset *d, int a, int b)
{
	int c = 0;
	for (int i = 0; !c && i < d->ndims; i++)
		c = compare(d->facts->fields[d->dimFields[i]].type, fact(d, a, d->dimFields[i]), fact(d, b, d->dimFields[i]));
	return c;
}

static int in_range(Dataset *d, Filter *f, int row)
{
	char type = d->facts->fields[f->field].type;
	int c = compare(type, fact(d, row, f->field), f->low);
	if (f->high[0])
		return c >= 0 && compare(type, fact(d, row, f->field), f->high) <= 0;
	return !strcmp(f->op, ">") ? c > 0 : !strcmp(f->op, "<") ? c < 0 : !strcmp(f->op, ">=") ? c >= 0
		: !strcmp(f->op, "<=") ? c <= 0 : !strcmp(f->op, "<>") ? c != 0 : c == 0;
}

/* A fact row counts if, for each variable, one of its INCLUDING ranges (if it has any) and none of its
   EXCLUDING ranges holds. */
static int selected(Dataset *d, int row)
{
	for (int i = 0; i < d->nfilters; i++) {
		int includes = 0, included = 0;
		for (int k = 0; k < d->nfilters; k++) {
			Filter *f = &d->filters[k];
			if (strcmp(f->variable, d->filters[i].variable))
				continue;
			int holds = in_range(d, f, row);
			if (f->exclude && holds)
				return 0;
			includes += !f->exclude;
			included |= !f->exclude && holds;
		}
		if (includes && !included)
			return 0;
	}
	return 1;
}

/* SELECT_DATA: the non-empty tuples of the row characteristics, each with the sums of the measures over its facts. */
static void select_data(Dataset *d)
{
	int *rows = malloc((d->facts->nrows + 1) * sizeof(int)), n = 0, columns = d->nmeasures ? d->nmeasures : 1;
	for (int r = 0; r < d->facts->nrows; r++) {
		if (!selected(d, r))
			continue;
		int k = n++;
		for (; k > 0 && tuple_compare(d, rows[k - 1], r) > 0; k--)
			rows[k] = rows[k - 1];
		rows[k] = r;
	}
	free(d->tuples);
	free(d->sums);
	d->tuples = malloc((n + 1) * sizeof(int));
	d->sums = calloc((size_t)(n + 1) * columns, sizeof(double));
	d->ntuples = !d->ndims; /* without characteristics on the rows, one tuple: the totals */
	for (int i = 0; i < n; i++) {
		if (d->ndims && (!i || tuple_compare(d, rows[i - 1], rows[i])))
			d->tuples[d->ntuples++] = rows[i];
		for (int k = 0; k < d->nmeasures; k++)
			d->sums[(d->ntuples - 1) * d->nmeasures + k] += strtod(fact(d, rows[i], d->measureFields[k]), NULL);
	}
	free(rows);
}

/* The caption of a key figure of the cube (BW_MEASURES), or its name. */
static const char *caption(Dataset *d, const char *measure)
{
	DTable *t = find_table("BW_MEASURES");
	int cube = t ? field_index(t, "CUBE_NAM") : -1, name = t ? field_index(t, "MES_NAM") : -1, text = t ? field_index(t, "MES_CAP") : -1;
	for (int r = 0; cube >= 0 && name >= 0 && text >= 0 && r < t->nrows; r++)
		if (!strcmp(t->values[r * t->nfields + cube], d->cube) && !strcmp(t->values[r * t->nfields + name], measure))
			return t->values[r * t->nfields + text];
	return measure;
}

/* The rows of a table parameter, emptied, and the structure of its rows. */
static Table *output(Container *f, const char *name, DTable **s)
{
	DParam *p = interface_param(f->desc->name, name);
	Table *t = table_param(f, name);
	*s = p ? find_table(p->tabname) : NULL;
	if (t)
		delete_rows(t);
	return *s ? t : NULL;
}

/* GET_AXIS_DATA: the measures on axis 0, the members of the row tuples on axis 1. */
static void axis_data(Dataset *d, Container *f)
{
	DTable *s;
	Table *out = output(f, "AXIS_DATA", &s);
	const char *names[] = { "AXIS", "TPL_ORD", "CHANM", "CAPTION", "CHAVL" };
	char ordinal[16];
	for (int k = 0; out && k < d->nmeasures; k++) {
		snprintf(ordinal, sizeof ordinal, "%d", k);
		const char *values[] = { "0", ordinal, "Measures", caption(d, d->measures[k]), d->measures[k] };
		put_structure(append_row(out), s, names, values, 5);
	}
	for (int i = 0; out && i < d->ntuples && d->ndims; i++)
		for (int j = 0; j < d->ndims; j++) {
			const char *member = fact(d, d->tuples[i], d->dimFields[j]);
			snprintf(ordinal, sizeof ordinal, "%d", i);
			const char *values[] = { "1", ordinal, d->dims[j], member, member };
			put_structure(append_row(out), s, names, values, 5);
		}
}

/* GET_CELL_DATA: the cells START_ORDINAL..END_ORDINAL (tuple * measures + measure): the sum as a number (VALUE)
   and with the key figure's decimals (FORMATTED_VALUE). */
static void cell_data(Dataset *d, Container *f)
{
	DTable *s;
	Table *out = output(f, "CELL_DATA", &s);
	const char *names[] = { "CELL_ORDINAL", "VALUE", "FORMATTED_VALUE" };
	char ordinal[16], value[48], formatted[48];
	int last = get_int(f, "END_ORDINAL");
	for (int o = get_int(f, "START_ORDINAL"); out && o >= 0 && o <= last && o < d->ntuples * d->nmeasures; o++) {
		snprintf(ordinal, sizeof ordinal, "%d", o);
		snprintf(value, sizeof value, "%.15g", d->sums[o]);
		snprintf(formatted, sizeof formatted, "%.*f", d->facts->fields[d->measureFields[o % d->nmeasures]].decimals, d->sums[o]);
		const char *values[] = { ordinal, value, formatted };
		put_structure(append_row(out), s, names, values, 3);
	}
}

/* The structure RETURN (BAPIRET2): type and message. */
static RFC_RC bapi_return(Container *f, const char *type, const char *message)
{
	DParam *p = interface_param(f->desc->name, "RETURN");
	DTable *s = p ? find_table(p->tabname) : NULL;
	int i = param_index(f, "RETURN");
	const char *names[] = { "TYPE", "MESSAGE" }, *values[] = { type, message };
	if (s && i >= 0 && f->cells[i].data) {
		Container one = { 0, NULL, 1, &f->fields[i], &f->cells[i] };
		put_structure(&one, s, names, values, 2);
	}
	return RFC_OK;
}

static RFC_RC mdx_dataset(Container *f, const char *operation)
{
	static const char *operations[] = { "CREATE_OBJECT", "SELECT_DATA", "GET_AXIS_DATA", "GET_CELL_DATA", "DELETE_OBJECT" };
	char id[32];
	int o = 0, i = 0;
	while (o < 5 && strcmp(operations[o], operation))
		o++;
	if (o == 5)
		return RFC_NOT_FOUND;
	if (o == 0) { /* the statement from the lines of COMMAND_TEXT */
		Table *lines = table_param(f, "COMMAND_TEXT");
		char *mdx = calloc(1, 1);
		for (unsigned r = 0; lines && r < lines->count; r++) {
			char *line = line_of(lines->rows[r]);
			mdx = realloc(mdx, strlen(mdx) + strlen(line) + 1);
			strcat(mdx, line);
			free(line);
		}
		while (i < 8 && datasets[i].used)
			i++;
		MToken *tokens = calloc(1024, sizeof(MToken));
		Dataset *d = i < 8 ? memset(&datasets[i], 0, sizeof(Dataset)) : NULL;
		mdx_tokens(mdx, tokens, 1024);
		const char *error = !d ? "too many data sets" : parse(d, tokens);
		error = error ? error : resolve(d);
		free(tokens);
		free(mdx);
		if (error)
			return bapi_return(f, "E", error);
		d->used = 1;
		snprintf(id, sizeof id, "MDX_DATASET_%d", i + 1);
		set_param(f, "DATASET", id);
		return bapi_return(f, "", "");
	}
	get_param(f, "DATASET", id, sizeof id);
	if (sscanf(id, "MDX_DATASET_%d", &i) != 1 || i < 1 || i > 8 || !datasets[i - 1].used)
		return bapi_return(f, "E", "data set not found");
	Dataset *d = &datasets[i - 1];
	if (o == 1)
		select_data(d);
	else if (o == 2)
		axis_data(d, f);
	else if (o == 3)
		cell_data(d, f);
	else {
		free(d->tuples);
		free(d->sums);
		memset(d, 0, sizeof *d);
	}
	return bapi_return(f, "", "");
}

/* ---- RFC server programs: registered under their program IDs, called with the CALL lines of the data ---- */

Connection *sap_register(const char *gateway, const char *program, RFC_ERROR_INFO *e)
{
	if (!reached(gateway, e))
		return NULL;
	if (!*program) {
		set_error(e, RFC_INVALID_PARAMETER, EXTERNAL_RUNTIME_FAILURE, "RFC_INVALID_PARAMETER", "no program ID to register");
		return NULL;
	}
	Connection *c = calloc(1, sizeof *c);
	snprintf(c->program, sizeof c->program, "%s", program);
	snprintf(c->language, sizeof c->language, "EN");
	return c;
}

SapCall *sap_next_call(Connection *c)
{
	for (int i = 0; c->program[0] && i < ncalls; i++)
		if (!calls[i].sent && !strcmp(calls[i].program, c->program))
			return &calls[i];
	return NULL;
}

const char *sap_import(SapCall *call, const char *name)
{
	for (int i = 0; i < call->nvalues; i++)
		if (!strcmp(call->names[i], name))
			return call->values[i];
	return "";
}

/* Records in RFC_SERVER_ANSWERS an exporting value or table row (line from 1) the program answered, or the
   exception that ended the call (value: its message). */
void sap_record(SapCall *call, const char *parameter, unsigned line, const char *value, const char *exception)
{
	DTable *t = find_table("RFC_SERVER_ANSWERS");
	char number[16], *text = strdup(value), *parts[MAX_FIELDS];
	for (char *end = text + strlen(text); end > text && end[-1] == ' '; )
		*--end = 0;
	snprintf(number, sizeof number, "%u", line);
	const char *names[] = { "PROGRAM_ID", "FUNCNAME", "PARAMETER", "LINE", "VALUE", "EXCEPTION" };
	const char *values[] = { call->program, call->function, parameter, number, text, exception };
	for (int i = 0; t && i < t->nfields; i++) {
		parts[i] = "";
		for (int k = 0; k < 6; k++)
			if (!strcmp(t->fields[i].name, names[k]))
				parts[i] = (char *)values[k];
	}
	pthread_mutex_lock(&lock);
	if (t)
		add_row(t, parts, t->nfields);
	pthread_mutex_unlock(&lock);
	free(text);
}

static RFC_RC dispatch(Connection *c, Container *f, RFC_ERROR_INFO *e)
{
	const char *name = f->desc->name;
	for (int i = 0; i < nfunctions; i++)
		if (!strcmp(functions[i].name, name))
			return read_table(c, f, functions[i].width, e);
	if (!strcmp(name, "DDIF_FIELDINFO_GET"))
		return fieldinfo_get(f, e);
	if (!strcmp(name, "RFC_GET_FUNCTION_INTERFACE"))
		return function_interface(f, e);
	if (!strcmp(name, "RFC_PING"))
		return RFC_OK;
	RFC_RC rc = !strncmp(name, "BAPI_MDDATASET_", 15) ? mdx_dataset(f, name + 15) : !strncmp(name, "RSR_MDX_", 8) ? mdx_dataset(f, name + 8) : RFC_NOT_FOUND;
	for (int k = 0; k < nanswers && (rc == RFC_OK || rc == RFC_NOT_FOUND); k++)
		if (!strcmp(answers[k].function, name))
			rc = answer(c, f, k, e);
	if (rc != RFC_NOT_FOUND)
		return rc;
	char message[128];
	snprintf(message, sizeof message, "Function module \"%s\" not found", name);
	set_error(e, RFC_ABAP_RUNTIME_FAILURE, ABAP_RUNTIME_FAILURE, "CALL_FUNCTION_NOT_FOUND", message);
	return RFC_ABAP_RUNTIME_FAILURE;
}

RFC_RC sap_call(Connection *c, Container *f, RFC_ERROR_INFO *e)
{
	pthread_mutex_lock(&lock);
	RFC_RC rc = dispatch(c, f, e);
	pthread_mutex_unlock(&lock);
	return rc;
}
