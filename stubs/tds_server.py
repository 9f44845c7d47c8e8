#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, for src/Calnodex/SqlClient.cs (System.Data.SqlClient).

A small server that speaks enough of SQL Server's wire protocol (TDS 7.x) on 127.0.0.1 for
System.Data.SqlClient to log in and run the statements SqlClient, SqlDB and SqlTable send. It
answers from a real store: every file NAME.db in the data folder is the database NAME (SQLite),
and "master" is an empty database unless master.db is there.

Protocol: PRELOGIN (answered "encryption not supported", so Encrypt must be false), LOGIN7 (user
names and passwords from --login; an unknown database is refused), SQL batches and RPC calls of
sp_executesql (a SqlCommand with parameters), attention. Replies use the ENVCHANGE, INFO, ERROR,
LOGINACK, COLMETADATA, ROW, RETURNSTATUS and DONE tokens. A packet with the reset-connection flag
(a pooled connection opened again) puts the session back into its login database.

T-SQL is translated into SQLite by a tokenizer, not by fixed answers: [name] and N'text'
quoting, three-part names [db].[dbo].[table] (the database is attached), USE, CREATE DATABASE
(an empty NAME.db), SET (accepted, NOCOUNT honoured), TOP n, CONVERT(type, x), ISNULL, LEN,
OUTER/CROSS APPLY (as a join on the inner WHERE), 'alias' column names, and the catalog views
sys.databases, sys.sysdatabases and INFORMATION_SCHEMA.TABLES, COLUMNS, TABLE_CONSTRAINTS,
KEY_COLUMN_USAGE, CONSTRAINT_COLUMN_USAGE, built from the SQLite schema when a statement reads
them (a primary key is named as its CONSTRAINT clause names it, else PK__table). OBJECT_ID,
COLUMNPROPERTY(..., 'isidentity') and DB_NAME are functions. Statements in a batch are split at
';' and after USE and SET. Result columns get the SQL Server type their values need: int,
bigint, float, nvarchar, varbinary, datetime.

Start: python3 stubs/tds_server.py --data DIR [--port 14330] [--login sa:Secret1]
(binds 127.0.0.1; prints "listening PORT" when ready; --port 0 takes a free port).
"""
import argparse
import datetime
import os
import re
import socket
import socketserver
import sqlite3
import struct
import sys
import threading

# Packet types
PT_BATCH = 0x01
PT_RPC = 0x03
PT_REPLY = 0x04
PT_ATTENTION = 0x06
PT_LOGIN7 = 0x10
PT_PRELOGIN = 0x12

# Tokens
TK_COLMETADATA = 0x81
TK_ERROR = 0xAA
TK_INFO = 0xAB
TK_LOGINACK = 0xAD
TK_ROW = 0xD1
TK_ENVCHANGE = 0xE3
TK_RETURNSTATUS = 0x79
TK_DONE = 0xFD
TK_DONEPROC = 0xFE
TK_DONEINPROC = 0xFF

DONE_FINAL = 0x00
DONE_MORE = 0x01
DONE_ERROR = 0x02
DONE_COUNT = 0x10
DONE_ATTN = 0x20

# SQL_Latin1_General_CP1_CI_AS
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
SERVER_NAME = "CALNODEX-STANDIN"

LOGINS = {}
DATA_DIR = "."
VERBOSE = False


def log(*args):
    if VERBOSE:
        print(*args, file=sys.stderr, flush=True)


class SqlError(Exception):
    def __init__(self, number, message, severity=16, state=1):
        Exception.__init__(self, message)
        self.number = number
        self.message = message
        self.severity = severity
        self.state = state


# ---------------------------------------------------------------- databases

def database_files():
    """Database name -> file path (None for the in-memory master)."""
    found = {}
    for entry in sorted(os.listdir(DATA_DIR)):
        full = os.path.join(DATA_DIR, entry)
        if entry.lower().endswith(".db") and os.path.isfile(full):
            found[entry[:-3]] = full
    if not any(n.lower() == "master" for n in found):
        found["master"] = None
    return found


def find_database(name):
    for n, path in database_files().items():
        if n.lower() == name.lower():
            return n, path
    return None, None


def database_rows():
    """(name, id, created, file) of every database: master is 1, the others from 5 by name."""
    rows = []
    files = database_files()
    next_id = 5
    for name in sorted(files, key=lambda n: (n.lower() != "master", n.lower())):
        path = files[name]
        if name.lower() == "master":
            dbid = 1
        else:
            dbid = next_id
            next_id += 1
        created = datetime.datetime.fromtimestamp(os.path.getmtime(path)) if path else datetime.datetime.now()
        rows.append((name, dbid, created.replace(microsecond=0), path or ""))
    return rows


# ---------------------------------------------------------------- T-SQL tokens

TOKEN_RE = re.compile(r"""
    (?P<ws>\s+)
  | (?P<comment>--[^\n]*|/\*.*?\*/)
  | (?P<nstring>[Nn]'(?:[^']|'')*')
  | (?P<string>'(?:[^']|'')*')
  | (?P<bracket>\[(?:[^\]]|\]\])*\])
  | (?P<dquote>"(?:[^"]|"")*")
  | (?P<param>@@?[A-Za-z_0-9#$]+)
  | (?P<number>\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+)
  | (?P<word>[A-Za-z_#][A-Za-z_0-9#$]*)
  | (?P<op><>|!=|<=|>=|\|\||.)
""", re.S | re.X)


class Tok:
    __slots__ = ("kind", "text")

    def __init__(self, kind, text):
        self.kind = kind
        self.text = text

    def __repr__(self):
        return "%s:%s" % (self.kind, self.text)

    def is_word(self, *words):
        return self.kind == "word" and self.text.upper() in words

    def is_name(self):
        return self.kind in ("word", "ident")

    def name(self):
        return self.text


def tokenize(sql):
    toks = []
    for m in TOKEN_RE.finditer(sql):
        kind = m.lastgroup
        text = m.group()
        if kind == "comment":
            kind, text = "ws", " "
        elif kind == "bracket":
            kind, text = "ident", text[1:-1].replace("]]", "]")
        elif kind == "dquote":
            kind, text = "ident", text[1:-1].replace('""', '"')
        elif kind == "nstring":
            kind, text = "string", text[1:]
        toks.append(Tok(kind, text))
    return toks


def significant(toks):
    return [t for t in toks if t.kind != "ws"]


def quote_ident(name):
    return '"' + name.replace('"', '""') + '"'


def split_batch(sql):
    """Statements of a batch: split at top-level ';' and after USE <name> and SET ... lines."""
    toks = significant(tokenize(sql))
    statements = []
    cur = []
    depth = 0
    i = 0
    while i < len(toks):
        t = toks[i]
        if t.kind == "op" and t.text == "(":
            depth += 1
        elif t.kind == "op" and t.text == ")":
            depth -= 1
        if depth == 0 and t.kind == "op" and t.text == ";":
            if cur:
                statements.append(cur)
            cur = []
            i += 1
            continue
        if depth == 0 and not cur and t.is_word("USE") and i + 1 < len(toks):
            statements.append([t, toks[i + 1]])
            i += 2
            continue
        if depth == 0 and not cur and t.is_word("SET"):
            # SET option value(s) up to the next statement keyword
            j = i + 1
            while j < len(toks) and not (toks[j].kind == "op" and toks[j].text == ";") and not toks[j].is_word(
                    "SELECT", "INSERT", "UPDATE", "DELETE", "USE", "SET", "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE"):
                j += 1
            statements.append(toks[i:j])
            i = j
            continue
        cur.append(t)
        i += 1
    if cur:
        statements.append(cur)
    return statements


def match_paren(toks, i):
    """Index of the ')' closing the '(' at i."""
    depth = 0
    for j in range(i, len(toks)):
        if toks[j].kind == "op" and toks[j].text == "(":
            depth += 1
        elif toks[j].kind == "op" and toks[j].text == ")":
            depth -= 1
            if depth == 0:
                return j
    raise SqlError(102, "Incorrect syntax near '('.", 15)


def split_top(toks, sep_test):
    """Splits a token list at top-level tokens for which sep_test holds."""
    parts = [[]]
    depth = 0
    for t in toks:
        if t.kind == "op" and t.text == "(":
            depth += 1
        elif t.kind == "op" and t.text == ")":
            depth -= 1
        if depth == 0 and sep_test(t):
            parts.append([])
        else:
            parts[-1].append(t)
    return parts


SQLITE_TYPES = {"INT": "INTEGER", "BIGINT": "INTEGER", "SMALLINT": "INTEGER", "TINYINT": "INTEGER",
                "BIT": "INTEGER", "FLOAT": "REAL", "REAL": "REAL", "DECIMAL": "NUMERIC", "NUMERIC": "NUMERIC",
                "MONEY": "NUMERIC", "VARCHAR": "TEXT", "NVARCHAR": "TEXT", "CHAR": "TEXT", "NCHAR": "TEXT",
                "TEXT": "TEXT", "NTEXT": "TEXT", "DATETIME": "TEXT", "DATE": "TEXT", "VARBINARY": "BLOB"}

FUNCTION_NAMES = {"ISNULL": "IFNULL", "LEN": "LENGTH", "GETDATE": "CURRENT_TIMESTAMP_FN"}


class Translator:
    """Turns one T-SQL statement (significant tokens) into SQLite text for a session."""

    def __init__(self, session):
        self.session = session

    def translate(self, toks):
        toks = self.rewrite_top(toks)
        toks = self.rewrite_apply(toks)
        toks = self.rewrite_convert(toks)
        out = self.rewrite_names(toks)
        return " ".join(out)

    # TOP n after SELECT [DISTINCT] at the start becomes LIMIT n at the end
    def rewrite_top(self, toks):
        if len(toks) > 2 and toks[0].is_word("SELECT"):
            k = 2 if toks[1].is_word("DISTINCT") else 1
            if k < len(toks) and toks[k].is_word("TOP"):
                if toks[k + 1].kind == "op" and toks[k + 1].text == "(":
                    end = match_paren(toks, k + 1)
                    limit = toks[k + 2:end]
                else:
                    end = k + 1
                    limit = [toks[k + 1]]
                return toks[:k] + toks[end + 1:] + [Tok("word", "LIMIT")] + limit
        return toks

    # OUTER APPLY (SELECT items FROM f WHERE w) AS z  ->  LEFT JOIN (f) ON (w), z.col -> item
    def rewrite_apply(self, toks):
        i = 0
        while i + 2 < len(toks):
            if toks[i].is_word("OUTER", "CROSS") and toks[i + 1].is_word("APPLY") and toks[i + 2].text == "(":
                end = match_paren(toks, i + 2)
                inner = toks[i + 3:end]
                j = end + 1
                if j < len(toks) and toks[j].is_word("AS"):
                    j += 1
                alias = toks[j].text
                items, from_part, where_part = self.split_select(inner)
                join = [Tok("word", "LEFT" if toks[i].is_word("OUTER") else "INNER"), Tok("word", "JOIN"),
                        Tok("op", "(")] + from_part + [Tok("op", ")"), Tok("word", "ON"), Tok("op", "(")] + \
                    (where_part or [Tok("number", "1")]) + [Tok("op", ")")]
                rest = self.replace_alias(toks[:i] + join + toks[j + 1:], alias, items)
                return self.rewrite_apply(rest)
            i += 1
        return toks

    def split_select(self, inner):
        if not inner or not inner[0].is_word("SELECT"):
            raise SqlError(102, "Incorrect syntax near 'APPLY'.", 15)
        parts = split_top(inner[1:], lambda t: t.is_word("FROM"))
        if len(parts) != 2:
            raise SqlError(102, "Incorrect syntax near 'APPLY'.", 15)
        fw = split_top(parts[1], lambda t: t.is_word("WHERE"))
        for t in fw[-1]:
            if t.is_word("GROUP", "ORDER", "HAVING", "TOP"):
                raise SqlError(102, "APPLY with %s is not supported by this server." % t.text.upper(), 15)
        items = {}
        for item in split_top(parts[0], lambda t: t.kind == "op" and t.text == ","):
            if len(item) >= 3 and item[-2].is_word("AS"):
                items[item[-1].text.lower()] = item[:-2]
            elif len(item) >= 2 and item[-1].is_name() and item[-2].is_name():
                items[item[-1].text.lower()] = item[:-1]
            else:
                items[item[-1].text.lower()] = item
        return items, fw[0], (fw[1] if len(fw) > 1 else None)

    def replace_alias(self, toks, alias, items):
        out = []
        i = 0
        while i < len(toks):
            t = toks[i]
            if t.is_name() and t.text.lower() == alias.lower() and i + 2 < len(toks) and toks[i + 1].text == "." \
                    and toks[i + 2].is_name() and toks[i + 2].text.lower() in items:
                out += [Tok("op", "(")] + items[toks[i + 2].text.lower()] + [Tok("op", ")")]
                i += 3
                continue
            out.append(t)
            i += 1
        return out

    # CONVERT(type, x) -> CAST(x AS type)
    def rewrite_convert(self, toks):
        i = 0
        while i + 1 < len(toks):
            if toks[i].is_word("CONVERT") and toks[i + 1].text == "(":
                end = match_paren(toks, i + 1)
                args = split_top(toks[i + 2:end], lambda t: t.kind == "op" and t.text == ",")
                if len(args) < 2:
                    raise SqlError(102, "Incorrect syntax near 'CONVERT'.", 15)
                typ = SQLITE_TYPES.get(args[0][0].text.upper(), "TEXT")
                expr = self.rewrite_convert(args[1])
                toks = toks[:i] + [Tok("word", "CAST"), Tok("op", "(")] + expr + \
                    [Tok("word", "AS"), Tok("word", typ), Tok("op", ")")] + toks[end + 1:]
            i += 1
        return toks

    def rewrite_names(self, toks):
        out = []
        i = 0
        n = len(toks)
        while i < n:
            t = toks[i]
            if t.is_name():
                # collect a dotted name a.b.c (db..table has an empty part)
                parts = [t.text]
                j = i + 1
                while j + 1 < n and toks[j].text == "." and toks[j].kind == "op":
                    if toks[j + 1].is_name():
                        parts.append(toks[j + 1].text)
                        j += 2
                    elif toks[j + 1].text == "." and j + 2 < n and toks[j + 2].is_name():
                        parts.append("")
                        j += 1
                    else:
                        break
                if len(parts) > 1:
                    out.append(self.object_name(parts))
                    i = j
                    continue
                if t.kind == "word":
                    upper = t.text.upper()
                    if upper in FUNCTION_NAMES and i + 1 < n and toks[i + 1].text == "(":
                        out.append(FUNCTION_NAMES[upper])
                    elif upper == "AS" and i + 1 < n and toks[i + 1].kind == "string":
                        out.append("AS")
                        out.append(quote_ident(toks[i + 1].text[1:-1].replace("''", "'")))
                        i += 2
                        continue
                    else:
                        out.append(t.text)
                else:
                    out.append(quote_ident(t.text))
                i += 1
                continue
            if t.kind == "param" and t.text.startswith("@@"):
                out.append({"@@ROWCOUNT": "changes()", "@@IDENTITY": "last_insert_rowid()",
                            "@@VERSION": "sqlite_version()"}.get(t.text.upper(), "NULL"))
            else:
                out.append(t.text)
            i += 1
        return out

    def object_name(self, parts):
        """Resolves a dotted name: catalog views, [db].[schema].[table], [schema].[table], alias.column."""
        if len(parts) == 4:
            parts = parts[1:]
        low = [p.lower() for p in parts]
        if len(parts) == 3:
            db, schema, obj = parts
            dbname, path = find_database(db)
            if dbname is not None:
                if low[1] == "information_schema":
                    return self.session.catalog_table(dbname, "INFORMATION_SCHEMA", obj)
                if low[1] == "sys":
                    return self.session.catalog_table(dbname, "sys", obj)
                return self.session.schema_of(dbname) + "." + quote_ident(obj)
            if low[0] == "dbo" or low[0] == "":
                return quote_ident(schema) + "." + quote_ident(obj)
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % db)
        if len(parts) == 2:
            if low[0] == "information_schema":
                return self.session.catalog_table(self.session.database, "INFORMATION_SCHEMA", parts[1])
            if low[0] == "sys":
                return self.session.catalog_table(self.session.database, "sys", parts[1])
            if low[0] == "dbo":
                return quote_ident(parts[1])
        return ".".join(quote_ident(p) for p in parts)


# ---------------------------------------------------------------- catalog views

CATALOG_COLUMNS = {
    "INFORMATION_SCHEMA.TABLES": ["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE"],
    "INFORMATION_SCHEMA.COLUMNS": ["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME",
                                   "ORDINAL_POSITION INTEGER", "COLUMN_DEFAULT", "IS_NULLABLE", "DATA_TYPE",
                                   "CHARACTER_MAXIMUM_LENGTH INTEGER", "CHARACTER_OCTET_LENGTH INTEGER",
                                   "NUMERIC_PRECISION INTEGER", "NUMERIC_SCALE INTEGER"],
    "INFORMATION_SCHEMA.TABLE_CONSTRAINTS": ["CONSTRAINT_CATALOG", "CONSTRAINT_SCHEMA", "CONSTRAINT_NAME",
                                             "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "CONSTRAINT_TYPE"],
    "INFORMATION_SCHEMA.KEY_COLUMN_USAGE": ["CONSTRAINT_CATALOG", "CONSTRAINT_SCHEMA", "CONSTRAINT_NAME",
                                            "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME",
                                            "ORDINAL_POSITION INTEGER"],
    "INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE": ["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME",
                                                   "CONSTRAINT_CATALOG", "CONSTRAINT_SCHEMA", "CONSTRAINT_NAME"],
    "sys.databases": ["name", "database_id INTEGER", "create_date TIMESTAMP", "physical_name"],
    "sys.sysdatabases": ["name", "dbid INTEGER", "crdate TIMESTAMP", "filename"],
}


def sql_server_type(decl):
    """DATA_TYPE, max length, precision, scale of a SQLite declared column type."""
    decl = (decl or "").strip()
    m = re.match(r"([A-Za-z ]+?)\s*(?:\(\s*(\d+|max)\s*(?:,\s*(\d+))?\s*\))?$", decl, re.I)
    base = (m.group(1).strip().lower() if m else decl.lower()) or "sql_variant"
    size = m.group(2) if m else None
    scale = m.group(3) if m else None
    if base in ("integer", "int"):
        return "int", None, 10, 0
    if base in ("bigint", "smallint", "tinyint", "bit"):
        return base, None, {"bigint": 19, "smallint": 5, "tinyint": 3, "bit": None}[base], (None if base == "bit" else 0)
    if base in ("real", "float", "double", "double precision"):
        return "float", None, 53, None
    if base in ("decimal", "numeric"):
        return base, None, int(size or 18), int(scale or 0)
    if base in ("text", "ntext", "clob"):
        return "nvarchar", -1, None, None
    if base in ("varchar", "nvarchar", "char", "nchar", "varbinary", "binary"):
        return base, (-1 if (size or "").lower() == "max" else int(size or 1)), None, None
    if base in ("blob",):
        return "varbinary", -1, None, None
    if base in ("date", "datetime", "datetime2", "timestamp"):
        return "datetime" if base == "timestamp" else base, None, None, None
    return base, None, None, None


def table_constraints(conn, schema, table, create_sql):
    """(name, type, [columns]) of the primary key and unique constraints of a table."""
    result = []
    info = conn.execute("PRAGMA %s.table_info(%s)" % (schema, quote_ident(table))).fetchall()
    pk = [row[1] for row in sorted(info, key=lambda r: r[5]) if row[5] > 0]
    if pk:
        m = re.search(r"CONSTRAINT\s+(\[[^\]]+\]|\"[^\"]+\"|\w+)\s+PRIMARY\s+KEY", create_sql or "", re.I)
        name = m.group(1).strip('[]"') if m else "PK__" + table
        result.append((name, "PRIMARY KEY", pk))
    for idx in conn.execute("PRAGMA %s.index_list(%s)" % (schema, quote_ident(table))).fetchall():
        if idx[3] == "u":
            cols = [r[2] for r in conn.execute("PRAGMA %s.index_info(%s)" % (schema, quote_ident(idx[1]))).fetchall()]
            result.append(("UQ__%s__%s" % (table, "_".join(cols)), "UNIQUE", cols))
    return result


def catalog_rows(conn, schema, dbname, view):
    objects = conn.execute("SELECT type, name, sql FROM %s.sqlite_master WHERE type IN ('table','view') "
                           "AND name NOT LIKE 'sqlite_%%' ORDER BY name" % schema).fetchall()
    rows = []
    for kind, name, create_sql in objects:
        if view == "INFORMATION_SCHEMA.TABLES":
            rows.append((dbname, "dbo", name, "BASE TABLE" if kind == "table" else "VIEW"))
        elif view == "INFORMATION_SCHEMA.COLUMNS":
            for cid, col, decl, notnull, default, pk in conn.execute(
                    "PRAGMA %s.table_info(%s)" % (schema, quote_ident(name))).fetchall():
                typ, length, precision, scale = sql_server_type(decl)
                octets = None if length is None else (length * 2 if length > 0 and typ.startswith("n") else length)
                rows.append((dbname, "dbo", name, col, cid + 1, default, "NO" if notnull or pk else "YES",
                             typ, length, octets, precision, scale))
        elif kind == "table":
            for cname, ctype, cols in table_constraints(conn, schema, name, create_sql):
                if view == "INFORMATION_SCHEMA.TABLE_CONSTRAINTS":
                    rows.append((dbname, "dbo", cname, dbname, "dbo", name, ctype))
                elif view == "INFORMATION_SCHEMA.KEY_COLUMN_USAGE":
                    for k, col in enumerate(cols):
                        rows.append((dbname, "dbo", cname, dbname, "dbo", name, col, k + 1))
                elif view == "INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE":
                    for col in cols:
                        rows.append((dbname, "dbo", name, col, dbname, "dbo", cname))
    return rows


# ---------------------------------------------------------------- session

class Session:
    def __init__(self, login_db):
        self.login_db = login_db
        self.database = None
        self.conn = None
        self.nocount = False
        self.translator = Translator(self)
        self.use(login_db)

    def open(self, dbname):
        name, path = find_database(dbname)
        if name is None:
            raise SqlError(911, "Database '%s' does not exist. Make sure that the name is entered correctly." % dbname)
        conn = sqlite3.connect(path or ":memory:", isolation_level=None, check_same_thread=False,
                               detect_types=sqlite3.PARSE_DECLTYPES)
        conn.create_function("OBJECT_ID", 1, self.object_id)
        conn.create_function("COLUMNPROPERTY", 3, self.column_property)
        conn.create_function("DB_NAME", 0, lambda: self.database)
        conn.create_function("CURRENT_TIMESTAMP_FN", 0, lambda: datetime.datetime.now().replace(microsecond=0))
        return name, conn

    def use(self, dbname):
        name, conn = self.open(dbname)
        if self.conn is not None:
            self.conn.close()
        self.conn = conn
        self.database = name
        self.attached = {}

    def reset(self):
        self.nocount = False
        if self.database != self.login_db:
            self.use(self.login_db)
        else:
            for alias in list(self.attached.values()):
                self.conn.execute("DETACH DATABASE %s" % alias)
            self.attached = {}

    def schema_of(self, dbname):
        """The SQLite schema name under which database dbname is seen by this session."""
        if dbname.lower() == self.database.lower():
            return "main"
        key = dbname.lower()
        if key not in self.attached:
            name, path = find_database(dbname)
            alias = quote_ident("db_" + name)
            self.conn.execute("ATTACH DATABASE ? AS %s" % alias, (path or ":memory:",))
            self.attached[key] = alias
        return self.attached[key]

    def catalog_table(self, dbname, schema, view):
        key = None
        for k in CATALOG_COLUMNS:
            if k.lower() == (schema + "." + view).lower():
                key = k
        if key is None:
            raise SqlError(208, "Invalid object name '%s.%s'." % (schema, view))
        table = quote_ident("%s.%s" % (dbname, key))
        cols = CATALOG_COLUMNS[key]
        defs = ", ".join(quote_ident(c.split()[0]) + " " + (c.split()[1] if " " in c else "TEXT COLLATE NOCASE")
                         for c in cols)
        self.conn.execute("DROP TABLE IF EXISTS temp.%s" % table)
        self.conn.execute("CREATE TEMP TABLE %s (%s)" % (table, defs))
        if key == "sys.databases" or key == "sys.sysdatabases":
            rows = database_rows()
        else:
            rows = catalog_rows(self.conn, self.schema_of(dbname), dbname, key)
        if rows:
            self.conn.executemany("INSERT INTO temp.%s VALUES (%s)" % (table, ",".join("?" * len(cols))), rows)
        return "temp." + table

    def object_id(self, name):
        if name is None:
            return None
        parts = [p.strip('[]"') for p in str(name).split(".")]
        row = self.conn.execute("SELECT rowid FROM main.sqlite_master WHERE type IN ('table','view') AND name=? "
                                "COLLATE NOCASE", (parts[-1],)).fetchone()
        return None if row is None else row[0]

    def column_property(self, object_id, column, prop):
        if object_id is None or prop is None:
            return None
        row = self.conn.execute("SELECT name, sql FROM main.sqlite_master WHERE rowid=?", (object_id,)).fetchone()
        if row is None:
            return None
        info = self.conn.execute("PRAGMA main.table_info(%s)" % quote_ident(row[0])).fetchall()
        col = [r for r in info if r[1].lower() == str(column).lower()]
        if not col:
            return None
        if prop.lower() == "isidentity":
            # an INTEGER PRIMARY KEY alone is the rowid, which counts up like an identity column
            pks = [r for r in info if r[5] > 0]
            return 1 if (len(pks) == 1 and pks[0] is col[0] and (col[0][2] or "").upper() == "INTEGER") else 0
        if prop.lower() == "allowsnull":
            return 0 if col[0][3] or col[0][5] else 1
        return None

    def execute(self, toks, params):
        """Runs one statement; returns (columns, rows, rowcount) with columns None for no result."""
        if toks[0].is_word("USE"):
            self.use(toks[1].text)
            return "use", None, None
        if toks[0].is_word("CREATE") and len(toks) == 3 and toks[1].is_word("DATABASE"):
            name = toks[2].text
            if not re.match(r"^[\w\- ]+$", name):
                raise SqlError(102, "Incorrect syntax near '%s'." % name, 15)
            if find_database(name)[0] is not None:
                raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
            sqlite3.connect(os.path.join(DATA_DIR, name + ".db")).close()
            return None, None, None
        if toks[0].is_word("SET"):
            if len(toks) >= 3 and toks[1].is_word("NOCOUNT"):
                self.nocount = toks[2].is_word("ON")
            return None, None, None
        try:
            sql = self.translator.translate(toks)
            log("sqlite:", sql)
            cur = self.conn.execute(sql, params)
            if cur.description is None:
                return None, None, cur.rowcount
            # an expression without an alias has no column name in SQL Server
            columns = ["" if "(" in d[0] else d[0] for d in cur.description]
            return columns, cur.fetchall(), None
        except sqlite3.Error as e:
            msg = str(e)
            m = re.match(r"no such table: (?:\w+\.)?(.*)", msg)
            if m:
                raise SqlError(208, "Invalid object name '%s'." % m.group(1))
            m = re.match(r"no such column: (.*)", msg)
            if m:
                raise SqlError(207, "Invalid column name '%s'." % m.group(1))
            raise SqlError(102, msg, 15)


# ---------------------------------------------------------------- token writers

def us_varchar(s):
    b = s.encode("utf-16-le")
    return struct.pack("<H", len(b) // 2) + b


def b_varchar(s):
    b = s.encode("utf-16-le")
    return struct.pack("<B", len(b) // 2) + b


def env_change(kind, new, old):
    if kind == 7:
        body = bytes([kind]) + bytes([len(new)]) + new + bytes([len(old)]) + old
    else:
        body = bytes([kind]) + b_varchar(new) + b_varchar(old)
    return bytes([TK_ENVCHANGE]) + struct.pack("<H", len(body)) + body


def message(token, number, text, severity, state=1):
    body = struct.pack("<iBB", number, state, severity) + us_varchar(text) + b_varchar(SERVER_NAME) + \
        b_varchar("") + struct.pack("<i", 1)
    return bytes([token]) + struct.pack("<H", len(body)) + body


def done(token, status, count=0):
    return bytes([token]) + struct.pack("<HHQ", status, 0xC1, count)


def column_types(rows, ncols):
    types = []
    for c in range(ncols):
        values = [r[c] for r in rows if r[c] is not None]
        kinds = set(type(v) for v in values)
        if not kinds:
            t = ("nvarchar", 4000)
        elif kinds <= {int, bool}:
            t = ("int", 4) if all(-2 ** 31 <= v < 2 ** 31 for v in values) else ("int", 8)
        elif kinds <= {int, float, bool}:
            t = ("float", 8)
        elif kinds <= {bytes}:
            t = ("varbinary", 8000 if all(len(v) <= 8000 for v in values) else None)
        elif kinds <= {datetime.datetime, datetime.date}:
            t = ("datetime", 8)
        else:
            t = ("nvarchar", 4000 if all(len(str(v)) <= 4000 for v in values) else None)
        types.append(t)
    return types


def colmetadata(columns, types):
    out = bytearray([TK_COLMETADATA]) + struct.pack("<H", len(columns))
    for name, (kind, size) in zip(columns, types):
        out += struct.pack("<IH", 0, 0x0001)  # user type, flags: nullable
        if kind == "int":
            out += bytes([0x26, size])
        elif kind == "float":
            out += bytes([0x6D, 8])
        elif kind == "datetime":
            out += bytes([0x6F, 8])
        elif kind == "varbinary":
            out += bytes([0xA5]) + struct.pack("<H", size if size else 0xFFFF)
        else:
            out += bytes([0xE7]) + struct.pack("<H", size * 2 if size else 0xFFFF) + COLLATION
        out += b_varchar(name or "")
    return bytes(out)


def plp(data):
    if data is None:
        return struct.pack("<Q", 0xFFFFFFFFFFFFFFFF)
    out = struct.pack("<Q", len(data))
    if data:
        out += struct.pack("<I", len(data)) + data
    return out + struct.pack("<I", 0)


def row(values, types):
    out = bytearray([TK_ROW])
    for v, (kind, size) in zip(values, types):
        if kind == "int":
            out += b"\x00" if v is None else bytes([size]) + struct.pack("<i" if size == 4 else "<q", int(v))
        elif kind == "float":
            out += b"\x00" if v is None else b"\x08" + struct.pack("<d", float(v))
        elif kind == "datetime":
            if v is None:
                out += b"\x00"
            else:
                if not isinstance(v, datetime.datetime):
                    v = datetime.datetime(v.year, v.month, v.day)
                days = (v.date() - datetime.date(1900, 1, 1)).days
                secs = v.hour * 3600 + v.minute * 60 + v.second + v.microsecond / 1e6
                out += b"\x08" + struct.pack("<iI", days, int(round(secs * 300)))
        elif kind == "varbinary":
            if size is None:
                out += plp(v)
            else:
                out += b"\xff\xff" if v is None else struct.pack("<H", len(v)) + v
        else:
            data = None if v is None else str(v).encode("utf-16-le")
            if size is None:
                out += plp(data)
            else:
                out += b"\xff\xff" if data is None else struct.pack("<H", len(data)) + data
    return bytes(out)


# ---------------------------------------------------------------- request readers

class Reader:
    def __init__(self, data, pos=0):
        self.data = data
        self.pos = pos

    def take(self, n):
        if self.pos + n > len(self.data):
            raise SqlError(8009, "The incoming tabular data stream (TDS) is incorrect.", 16)
        b = self.data[self.pos:self.pos + n]
        self.pos += n
        return b

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack("<H", self.take(2))[0]

    def u32(self):
        return struct.unpack("<I", self.take(4))[0]

    def u64(self):
        return struct.unpack("<Q", self.take(8))[0]

    def ucs2(self, nchars):
        return self.take(nchars * 2).decode("utf-16-le")

    def plp(self):
        total = self.u64()
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b""
        while True:
            n = self.u32()
            if n == 0:
                return out
            out += self.take(n)

    def skip_all_headers(self):
        total = struct.unpack("<I", self.data[self.pos:self.pos + 4])[0]
        self.pos += total


def read_param_value(r):
    """(name, value) of one RPC parameter."""
    name = r.ucs2(r.u8())
    r.u8()  # status flags
    t = r.u8()
    fixed = {0x30: ("<B", 1), 0x32: ("<B", 1), 0x34: ("<h", 2), 0x38: ("<i", 4), 0x7F: ("<q", 8),
             0x3B: ("<f", 4), 0x3E: ("<d", 8)}
    if t in fixed:
        fmt, n = fixed[t]
        return name, struct.unpack(fmt, r.take(n))[0]
    if t in (0x26, 0x68, 0x6D, 0x6F, 0x24):
        r.u8()
        n = r.u8()
        if n == 0:
            return name, None
        b = r.take(n)
        if t == 0x26:
            return name, int.from_bytes(b, "little", signed=True)
        if t == 0x68:
            return name, b[0]
        if t == 0x6D:
            return name, struct.unpack("<f" if n == 4 else "<d", b)[0]
        if t == 0x6F:
            days, ticks = struct.unpack("<iI", b) if n == 8 else struct.unpack("<HH", b)
            if n == 4:
                ticks = ticks * 60 * 300
            v = datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks / 300.0)
            return name, v.isoformat(" ")
        return name, b.hex()
    if t in (0x6A, 0x6C):
        r.u8()
        r.u8()
        scale = r.u8()
        n = r.u8()
        if n == 0:
            return name, None
        sign = r.u8()
        mag = int.from_bytes(r.take(n - 1), "little")
        value = mag if sign else -mag
        return name, value if scale == 0 else value / (10 ** scale)
    if t in (0x28, 0x29, 0x2A, 0x2B):
        scale = 0 if t == 0x28 else r.u8()
        n = r.u8()
        if n == 0:
            return name, None
        b = r.take(n)
        return name, decode_date_time(t, scale, b)
    if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):
        maxlen = r.u16()
        text = t in (0xE7, 0xEF, 0xA7, 0xAF)
        if text:
            r.take(5)
        if maxlen == 0xFFFF:
            b = r.plp()
        else:
            n = r.u16()
            b = None if n == 0xFFFF else r.take(n)
        if b is None:
            return name, None
        if t in (0xE7, 0xEF):
            return name, b.decode("utf-16-le")
        if t in (0xA7, 0xAF):
            return name, b.decode("cp1252")
        return name, bytes(b)
    if t in (0x63, 0x23, 0x22):
        r.u32()
        if t != 0x22:
            r.take(5)
        n = r.u32()
        if n == 0xFFFFFFFF:
            return name, None
        b = r.take(n)
        return name, b.decode("utf-16-le" if t == 0x63 else "cp1252") if t != 0x22 else bytes(b)
    raise SqlError(8016, "The parameter %s has a data type (0x%02X) this server does not read." % (name, t))


def decode_date_time(t, scale, b):
    def time_part(data):
        ticks = int.from_bytes(data, "little")
        secs = ticks / (10 ** scale)
        return (datetime.datetime.min + datetime.timedelta(seconds=secs)).time()

    if t == 0x29:
        return time_part(b).isoformat()
    if t == 0x28:
        date_bytes, rest = b, b""
    else:
        tlen = len(b) - 3 - (2 if t == 0x2B else 0)
        date_bytes, rest = b[tlen:tlen + 3], b[:tlen]
    d = datetime.date(1, 1, 1) + datetime.timedelta(days=int.from_bytes(date_bytes, "little"))
    if t == 0x28:
        return d.isoformat()
    return datetime.datetime.combine(d, time_part(rest)).isoformat(" ")


# ---------------------------------------------------------------- connection

class Handler(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size = 4096
        self.session = None
        self.tds_version = b"\x74\x00\x00\x04"

    def recv_exact(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise ConnectionError("closed")
            buf += chunk
        return buf

    def read_message(self):
        """(type, first status, payload) of the next whole message."""
        payload = b""
        first_status = None
        while True:
            header = self.recv_exact(8)
            ptype, status, length = struct.unpack(">BBH", header[:4])
            if first_status is None:
                first_status = status
            payload += self.recv_exact(length - 8)
            if status & 0x01:
                return ptype, first_status, payload

    def send_message(self, data, ptype=PT_REPLY):
        size = self.packet_size - 8
        chunks = [data[i:i + size] for i in range(0, len(data), size)] or [b""]
        for n, chunk in enumerate(chunks):
            status = 0x01 if n == len(chunks) - 1 else 0x00
            header = struct.pack(">BBHHBB", ptype, status, len(chunk) + 8, 0, (n + 1) & 0xFF, 0)
            self.request.sendall(header + chunk)

    def handle(self):
        try:
            while True:
                ptype, status, payload = self.read_message()
                log("packet type 0x%02X status 0x%02X length %d" % (ptype, status, len(payload)))
                if ptype == PT_PRELOGIN:
                    self.send_message(self.prelogin_reply(payload))
                elif ptype == PT_LOGIN7:
                    if not self.login(payload):
                        return
                elif ptype == PT_ATTENTION:
                    self.send_message(done(TK_DONE, DONE_ATTN))
                elif self.session is None:
                    return
                elif ptype in (PT_BATCH, PT_RPC):
                    if status & 0x18:
                        self.session.reset()
                    if ptype == PT_BATCH:
                        self.send_message(self.batch(payload))
                    else:
                        self.send_message(self.rpc(payload))
                else:
                    self.send_message(message(TK_ERROR, 8009, "Request type 0x%02X is not supported by this "
                                              "server." % ptype, 16) + done(TK_DONE, DONE_ERROR))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.session is not None and self.session.conn is not None:
                self.session.conn.close()

    def prelogin_reply(self, payload):
        options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])),  # version 15.0.2000
                   (0x01, bytes([0x02])),                     # encryption not supported
                   (0x02, b"\x00"),                           # instance name accepted
                   (0x03, b""),
                   (0x04, b"\x00")]                           # no MARS
        head = b""
        body = b""
        offset = len(options) * 5 + 1
        for token, data in options:
            head += struct.pack(">BHH", token, offset + len(body), len(data))
            body += data
        return head + b"\xff" + body

    def login(self, payload):
        fields = struct.unpack("<IIIIII", payload[:24])
        self.tds_version = struct.pack(">I", min(fields[1], 0x74000004)) if fields[1] >= 0x72000000 else \
            b"\x72\x09\x00\x02"
        requested_size = fields[2]

        def text(at):
            off, n = struct.unpack("<HH", payload[at:at + 4])
            return payload[off:off + n * 2]

        user = text(40).decode("utf-16-le")
        raw = text(44)
        password = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in raw).decode("utf-16-le")
        database = text(68).decode("utf-16-le") or "master"
        log("login user=%r database=%r" % (user, database))
        if LOGINS.get(user) != password or not user:
            self.send_message(message(TK_ERROR, 18456, "Login failed for user '%s'." % user, 14) +
                              done(TK_DONE, DONE_ERROR))
            return False
        try:
            self.session = Session(database)
        except SqlError:
            self.send_message(message(TK_ERROR, 4060, "Cannot open database \"%s\" requested by the login. "
                                                      "The login failed." % database, 11) +
                              message(TK_ERROR, 18456, "Login failed for user '%s'." % user, 14) +
                              done(TK_DONE, DONE_ERROR))
            return False
        if requested_size >= 512:
            self.packet_size = min(requested_size, 32767)
        out = env_change(1, self.session.database, "master")
        out += message(TK_INFO, 5701, "Changed database context to '%s'." % self.session.database, 0, 2)
        out += env_change(7, COLLATION, b"")
        out += env_change(2, "us_english", "")
        out += message(TK_INFO, 5703, "Changed language setting to us_english.", 0, 1)
        prog = b_varchar("Microsoft SQL Server")
        ack = bytes([1]) + self.tds_version + prog + bytes([15, 0, 0x07, 0xD0])
        out += bytes([TK_LOGINACK]) + struct.pack("<H", len(ack)) + ack
        out += env_change(4, str(self.packet_size), "4096")
        out += done(TK_DONE, DONE_FINAL)
        self.send_message(out)
        return True

    def run_statements(self, sql, params, in_proc):
        """Token stream of a batch; stops at the first error."""
        out = b""
        token = TK_DONEINPROC if in_proc else TK_DONE
        statements = split_batch(sql)
        if not statements:
            return out, False
        for n, toks in enumerate(statements):
            more = DONE_MORE if (n < len(statements) - 1 or in_proc) else DONE_FINAL
            old_db = self.session.database
            try:
                columns, rows, count = self.session.execute(toks, params)
            except Exception as e:
                if not isinstance(e, SqlError):
                    e = SqlError(50000, "%s: %s" % (type(e).__name__, e))
                log("error", e.number, e.message)
                out += message(TK_ERROR, e.number, e.message, e.severity, e.state)
                out += done(token, DONE_ERROR | (DONE_MORE if in_proc else 0))
                return out, True
            if columns == "use":
                out += env_change(1, self.session.database, old_db)
                out += message(TK_INFO, 5701, "Changed database context to '%s'." % self.session.database, 0, 1)
                out += done(token, more)
            elif columns is not None:
                types = column_types(rows, len(columns))
                out += colmetadata(columns, types)
                for values in rows:
                    out += row(values, types)
                out += done(token, more | (0 if self.session.nocount else DONE_COUNT), len(rows))
            elif count is not None and count >= 0 and not self.session.nocount:
                out += done(token, more | DONE_COUNT, count)
            else:
                out += done(token, more)
        return out, False

    def batch(self, payload):
        r = Reader(payload)
        r.skip_all_headers()
        sql = payload[r.pos:].decode("utf-16-le")
        log("batch:", sql)
        out, failed = self.run_statements(sql, {}, False)
        return out or done(TK_DONE, DONE_FINAL)

    def rpc(self, payload):
        r = Reader(payload)
        r.skip_all_headers()
        try:
            n = r.u16()
            proc = r.u16() if n == 0xFFFF else r.ucs2(n)
            r.u16()  # option flags
            params = []
            while r.pos < len(payload):
                params.append(read_param_value(r))
            if proc not in (10, "sp_executesql") and str(proc).lower() != "sp_executesql":
                raise SqlError(2812, "Could not find stored procedure '%s'." % proc)
            if len(params) < 1 or not isinstance(params[0][1], str):
                raise SqlError(214, "Procedure expects parameter '@statement' of type 'ntext/nchar/nvarchar'.")
        except SqlError as e:
            return message(TK_ERROR, e.number, e.message, e.severity) + done(TK_DONEPROC, DONE_ERROR)
        sql = params[0][1]
        values = {}
        for name, value in params[2:]:
            values[name.lstrip("@")] = value
        log("rpc:", sql, values)
        out, failed = self.run_statements(sql, values, True)
        out += bytes([TK_RETURNSTATUS]) + struct.pack("<i", 1 if failed else 0)
        out += done(TK_DONEPROC, DONE_ERROR if failed else DONE_FINAL)
        return out


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global DATA_DIR, VERBOSE
    ap = argparse.ArgumentParser(description="SQL Server stand-in (TDS over SQLite) on 127.0.0.1")
    ap.add_argument("--data", required=True, help="folder of NAME.db SQLite files, one a database")
    ap.add_argument("--port", type=int, default=14330)
    ap.add_argument("--login", action="append", default=[], help="user:password (repeatable; default sa:Secret1)")
    ap.add_argument("--verbose", action="store_true")
    args = ap.parse_args()
    DATA_DIR = args.data
    VERBOSE = args.verbose
    for item in args.login or ["sa:Secret1"]:
        user, _, password = item.partition(":")
        LOGINS[user] = password
    server = Server(("127.0.0.1", args.port), Handler)
    print("listening %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
