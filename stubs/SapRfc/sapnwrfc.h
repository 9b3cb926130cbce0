/* Stand-in for SAP's RFC libraries: the types shared by sapnwrfc.c (the NetWeaver API that ERPConnect's NwApi
   calls), rfc32.c (the classic API that its RFCAPI calls) and sapsystem.c (the small SAP stand-in answering the
   function modules and calling registered RFC server programs). */
#ifndef SAPNWRFC_STANDIN_H
#define SAPNWRFC_STANDIN_H

#include <stdint.h>

typedef uint16_t SAP_UC; /* UTF-16 code unit, as in the SDK */

#define MAGIC_FUNCTION 0x46554e43
#define MAGIC_ROW 0x524f5753
#define MAGIC_TABLE 0x5441424c
#define MAGIC_CONNECTION 0x434f4e4e
typedef unsigned RFC_RC;

enum { RFC_OK = 0, RFC_COMMUNICATION_FAILURE = 1, RFC_LOGON_FAILURE = 2, RFC_ABAP_RUNTIME_FAILURE = 3,
	RFC_ABAP_EXCEPTION = 5, RFC_INVALID_HANDLE = 13, RFC_RETRY = 14, RFC_NOT_FOUND = 17, RFC_INVALID_PARAMETER = 20,
	RFC_CONVERSION_FAILURE = 22, RFC_BUFFER_TOO_SMALL = 23, RFC_TABLE_MOVE_EOF = 25 };
enum { GROUP_OK = 0, ABAP_APPLICATION_FAILURE = 1, ABAP_RUNTIME_FAILURE = 2, LOGON_FAILURE = 3,
	COMMUNICATION_FAILURE = 4, EXTERNAL_RUNTIME_FAILURE = 5 };
enum { T_CHAR = 0, T_DATE = 1, T_BCD = 2, T_TIME = 3, T_BYTE = 4, T_TABLE = 5, T_NUM = 6, T_INT = 8,
	T_STRUCTURE = 17, T_STRING = 29, T_XSTRING = 30 };

typedef struct {
	RFC_RC code;
	unsigned group;
	SAP_UC key[128];
	SAP_UC message[512];
	SAP_UC abapMsgClass[21], abapMsgType[2], abapMsgNumber[4];
	SAP_UC abapMsgV1[51], abapMsgV2[51], abapMsgV3[51], abapMsgV4[51];
} RFC_ERROR_INFO;

/* A parameter of a function or a field of a structure/row. */
typedef struct Field {
	char name[32];
	unsigned type, length; /* length: bytes (ucLength) of a fixed-length value */
	unsigned direction;    /* of a parameter: 1 import, 2 export, 3 changing, 7 tables */
	struct TypeDesc *sub;  /* row or structure type of TABLE/STRUCTURE */
} Field;

typedef struct TypeDesc { char name[32]; int count, cap; Field *fields; } TypeDesc;
typedef struct FuncDesc { char name[32]; int count, cap; Field *fields; } FuncDesc;

struct Table;
typedef struct Cell { unsigned char *data; unsigned length; struct Container *structure; struct Table *table; } Cell;

/* A function (desc set) or a structure / table row (desc null): one cell per parameter or field. */
typedef struct Container { int magic; FuncDesc *desc; int count; Field *fields; Cell *cells; } Container;
typedef struct Table { int magic; TypeDesc *type; Container **rows; unsigned count, cap, current; } Table;

/* A logon, or a program registered at the gateway under its program ID (an RFC server). */
typedef struct Connection { int magic; char client[4], user[13], language[3], program[65]; } Connection;

/* A call the system sends to a registered program (a CALL line of the data): function module and import values. */
typedef struct SapCall { char program[65], function[31], names[8][31], values[8][256]; int nvalues, sent; } SapCall;

void set_error(RFC_ERROR_INFO *e, RFC_RC code, unsigned group, const char *key, const char *message);

/* sapnwrfc.c: data containers (also used by the classic library in rfc32.c) */
Container *new_container(int magic, FuncDesc *desc, Field *fields, int count);
void free_container(Container *c);
Container *append_row(Table *t);
void delete_rows(Table *t);

/* sapsystem.c */
const char *sap_value(const char *what); /* SYSID, HOST, RELEASE */
Connection *sap_logon(const char *host, const char *client, const char *user, const char *password, const char *language, RFC_ERROR_INFO *e);
RFC_RC sap_call(Connection *c, Container *function, RFC_ERROR_INFO *e);
char *line_of(Container *c);                  /* the characters of the fixed-length fields (malloc'd) */
void put_line(Container *c, const char *s);   /* s into the fixed-length fields as characters, padded with blanks */
Connection *sap_register(const char *gateway, const char *program, RFC_ERROR_INFO *e);
SapCall *sap_next_call(Connection *c);        /* the next call not yet sent to the program registered on c */
const char *sap_import(SapCall *call, const char *name); /* the value the call sends for an import parameter */
void sap_record(SapCall *call, const char *parameter, unsigned line, const char *value, const char *exception);

#endif
