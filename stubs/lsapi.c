/* lsapi.c: a stand-in for the native Logic Server engine (liblsapi.so), which can't be had.
   It answers the calls that Module1 makes and hands the Prolog work on to SWI-Prolog:
   one SWI-Prolog a process, and each engine opened by lsInitA has an SWI-Prolog engine
   and a module of its own. Terms are SWI-Prolog term references. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <SWI-Prolog.h>
#include <SWI-Stream.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { BADENG, ABORT, INTERNAL, FATAL, INIT, API, LOAD, EXEC, READ };    /* exLSTYPE */
enum { pATOM, pINT, pSTR, pFLOAT, pSTRUCT, pLIST, pTERM, pADDR, pVAR };  /* pLSTYPE */
enum { dAATOM, dASTR };                                                  /* dLSTYPE */

typedef int (*lspred)(void *data);
typedef struct eng {
  PL_engine_t pl; char name[16]; atom_t m; module_t mod;
  char *config;               /* the config file named at lsInitA, or NULL */
  qid_t q;                    /* the open call, 0 when none */
  term_t parm; int arity;     /* the arguments of the C# predicate running now */
  int rc, type, line; char msg[1024];  /* the last error */
} eng;
typedef struct xpred { predicate_t p; eng *e; lspred f; void *data; struct xpred *next; } xpred;

static xpred *xpreds;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static int nmod;

/* The helpers that load a program, a config file's extensions and one extension. SWI-Prolog
   loads a native library once, into one module: each engine's module imports that module. */
static const char *boot = "forall(member(C, ["
  "(load(M, F) :- setup_call_cleanup(open(F, read, S), load(M, S, _), close(S))),"
  "(load(M, S, T) :- read_term(S, T, [module(M)]), (T == end_of_file -> true ; add(M, T), load(M, S, _))),"
  "(add(M, (:- G)) :- !, ignore(M:G)),"
  "(add(M, T) :- assertz(M:T)),"
  "(lsxs(M, F) :- read_file_to_string(F, T, []), split_string(T, \"\\n\", \" \\t\\r\", Ls),"
  "  forall((member(L, Ls), split_string(L, \"=\", \" \\t\", [\"lsx\", V])), lsx(M, V))),"
  "(lsx(M, V) :- term_string(X, V), load_foreign_library(lsx:X), shlib:current_library(X, _, _, L, _),"
  "  add_import_module(M, L, start))"
  "]), assertz(lsapi:C))";

static void start(void) {
  char *argv[] = { "lsapi", "-q", "--no-signals", "--no-packs", NULL };
  term_t t; Dl_info so;
  /* .NET loads libswipl for this file only: extensions need its symbols too */
  if (dladdr((void *)PL_initialise, &so)) dlopen(so.dli_fname, RTLD_NOW | RTLD_GLOBAL | RTLD_NOLOAD);
  PL_initialise(4, argv);
  t = PL_new_term_ref();
  PL_chars_to_term(boot, t);
  PL_call(t, NULL);
}

#define ENTER(frame) eng *e = h; PL_engine_t old; fid_t fr; \
  if (!e) return -1; \
  PL_set_engine(e->pl, &old); fr = frame ? PL_open_foreign_frame() : 0
#define LEAVE(r) return leave(old, fr, r)

static int leave(PL_engine_t old, fid_t fr, int r) {
  if (fr) PL_close_foreign_frame(fr);
  Sflush(Suser_output);
  PL_set_engine(old, NULL);
  return r;
}

/* records an error and answers -1 */
static int fault(eng *e, int type, int line, const char *fmt, ...) {
  va_list ap;
  va_start(ap, fmt);
  vsnprintf(e->msg, sizeof e->msg, fmt, ap);
  va_end(ap);
  e->rc = e->type = type; e->line = line;
  return -1;
}

/* records the exception ex: READ with its line for a syntax error, else type */
static int thrown(eng *e, int type, term_t ex) {
  term_t a = PL_new_term_ref(), b = PL_new_term_ref();
  int line = 0; size_t n = 0; char *s = "";
  if (PL_get_arg(1, ex, a) && PL_is_functor(a, PL_new_functor(PL_new_atom("syntax_error"), 1))) {
    type = READ;   /* read from a file, the context is file(Name, Line, LinePos, CharNo) */
    if (PL_get_arg(2, ex, a) && PL_get_name_arity(a, NULL, &n) && n == 4 && PL_get_arg(2, a, b))
      PL_get_integer(b, &line);
  }
  PL_get_chars(ex, &s, CVT_WRITEQ | BUF_STACK | REP_UTF8);
  return fault(e, type, line, "%s", s);
}

/* calls p in e's module: 1 true, 0 false, -1 an error recorded as type */
static int run(eng *e, int type, predicate_t p, term_t a) {
  qid_t q = PL_open_query(e->mod, PL_Q_CATCH_EXCEPTION, p, a);
  int r = PL_next_solution(q);
  term_t ex;
  if (!r && (ex = PL_exception(q))) r = thrown(e, type, ex);
  PL_close_query(q);
  return r;
}

/* reads the text s as a term into t: 1, or -1 with READ recorded */
static int text(eng *e, const char *s, term_t t) {
  term_t ex;
  if (PL_put_term_from_chars(t, REP_UTF8, (size_t)-1, s)) return 1;
  return (ex = PL_exception(0)) ? (thrown(e, READ, ex), PL_clear_exception(), -1) : thrown(e, READ, t);
}

static void endcall(eng *e) {
  if (e->q) PL_close_query(e->q);
  e->q = 0;
}

static int next(eng *e) {
  term_t ex; int r;
  if (!e->q) return fault(e, API, 0, "no open call");
  if (PL_next_solution(e->q)) return 1;
  r = (ex = PL_exception(e->q)) ? thrown(e, EXEC, ex) : 0;
  endcall(e);
  return r;
}

static int type(term_t t) {
  switch (PL_term_type(t)) {
  case PL_VARIABLE: return pVAR;
  case PL_ATOM: case PL_NIL: return pATOM;
  case PL_INTEGER: return pINT;
  case PL_STRING: return pSTR;
  case PL_FLOAT: return pFLOAT;
  case PL_LIST_PAIR: return pLIST;
  case PL_TERM: return pSTRUCT;
  default: return pTERM;
  }
}

/* the term as written: the text of an atom, string or number */
static char *written(term_t t, int flags) {
  char *s = NULL;
  PL_get_chars(t, &s, flags | BUF_STACK | REP_UTF8);
  return s;
}

static int textlen(eng *e, term_t t) {
  char *s = written(t, CVT_WRITE);
  return s ? (int)strlen(s) : fault(e, API, 0, "cannot write the term");
}

static int astext(eng *e, term_t t, int type, char *buf) {
  char *s = type == dASTR ? written(t, CVT_WRITE) : NULL;
  if (!s) return fault(e, API, 0, "cannot give the term as type %d", type);
  strcpy(buf, s);
  return 0;
}

static term_t arg(eng *e, int t, int num) {
  term_t a = PL_new_term_ref();
  return PL_get_arg(num, (term_t)t, a) ? a : (fault(e, API, 0, "the term has no argument %d", num), 0);
}

static term_t parm(eng *e, int num) {
  return num >= 1 && num <= e->arity ? e->parm + num - 1
    : (fault(e, API, 0, "no parameter %d in a predicate call", num), 0);
}

//------------------------------------
int lsInitA(void **h, char *config) {
  eng *e = calloc(1, sizeof *e);
  PL_engine_t old; FILE *f; int r = 0;
  pthread_once(&once, start);
  *h = e;
  e->pl = PL_create_engine(NULL);
  PL_set_engine(e->pl, &old);
  snprintf(e->name, sizeof e->name, "ls%d", __atomic_add_fetch(&nmod, 1, __ATOMIC_SEQ_CST));
  e->m = PL_new_atom(e->name);
  e->mod = PL_new_module(e->m);
  if (config && *config) {
    if ((f = fopen(config, "r"))) { fclose(f); e->config = strdup(config); }
    else r = fault(e, INIT, 0, "cannot read the config file %s", config);
  }
  PL_set_engine(old, NULL);
  return r;
}

int lsClose(void *h) {
  eng *e = h; xpred **x, *d;
  if (!e) return -1;
  pthread_mutex_lock(&lock);
  for (x = &xpreds; *x; )
    if ((*x)->e == e) { d = *x; *x = d->next; free(d); } else x = &(*x)->next;
  pthread_mutex_unlock(&lock);
  PL_destroy_engine(e->pl);
  free(e->config);
  free(e);
  return 0;
}

int lsReset(void *h) {
  ENTER(0);
  endcall(e);
  e->rc = e->type = e->line = 0; e->msg[0] = 0;
  LEAVE(0);
}

/* calls the helper how(Module, s): 0, or -1 with a LOAD error recorded */
static int helper(eng *e, const char *how, const char *s) {
  term_t a = PL_new_term_refs(2);
  int r;
  PL_put_atom(a, e->m);
  PL_put_chars(a + 1, PL_ATOM | REP_UTF8, (size_t)-1, s);
  r = run(e, LOAD, PL_predicate(how, 2, "lsapi"), a);
  return r < 0 ? r : r ? 0 : fault(e, LOAD, 0, "cannot load %s", s);
}

int lsLoadA(void *h, char *file) {
  ENTER(1);
  LEAVE(helper(e, "load", file));
}

int lsMain(void *h) {
  ENTER(1);
  LEAVE(run(e, EXEC, PL_pred(PL_new_functor(PL_new_atom("main"), 0), e->mod), 0));
}

int lsInitLSX(void *h, void *data) {
  ENTER(1);
  LEAVE(e->config ? helper(e, "lsxs", e->config) : 0);
}

int lsAddLSXA(void *h, char *name, void *data) {
  ENTER(1);
  LEAVE(helper(e, "lsx", name));
}

//------------------------------------
int lsCallStrA(void *h, int *term, char *s) {
  ENTER(0);
  endcall(e);
  term_t g = PL_new_term_ref();
  int r = text(e, s, g);
  if (r == 1) {
    e->q = PL_open_query(e->mod, PL_Q_CATCH_EXCEPTION, PL_predicate("call", 1, "system"), g);
    r = next(e);
  }
  *term = (int)g;
  LEAVE(r);
}

int lsRedo(void *h) {
  ENTER(0);
  LEAVE(next(e));
}

int lsClearCall(void *h) {
  ENTER(0);
  int r = e->q != 0;
  endcall(e);
  LEAVE(r);
}

/* asserta, assertz or retract of the term t, or of the text s when it is not NULL */
static int clause(void *h, int t, const char *s, const char *how) {
  ENTER(1);
  term_t a = s ? PL_new_term_ref() : (term_t)t;
  int r = s ? text(e, s, a) : 1;
  if (r == 1) r = run(e, EXEC, PL_predicate(how, 1, "system"), a);
  LEAVE(r);
}

int lsAsserta(void *h, int t) { int r = clause(h, t, NULL, "asserta"); return r == 1 ? 0 : r; }
int lsAssertz(void *h, int t) { int r = clause(h, t, NULL, "assertz"); return r == 1 ? 0 : r; }
int lsRetract(void *h, int t) { return clause(h, t, NULL, "retract"); }
int lsAssertaStrA(void *h, char *s) { int r = clause(h, 0, s, "asserta"); return r == 1 ? 0 : r; }
int lsAssertzStrA(void *h, char *s) { int r = clause(h, 0, s, "assertz"); return r == 1 ? 0 : r; }
int lsRetractStrA(void *h, char *s) { return clause(h, 0, s, "retract"); }

//------------------------------------
static int tostr(void *h, int t, char *buf, int len, int flags) {
  ENTER(1);
  char *s = written((term_t)t, flags);
  int r = s ? (snprintf(buf, len + 1, "%s", s), 0) : fault(e, API, 0, "cannot write the term");
  LEAVE(r);
}

int lsTermToStrA(void *h, int t, char *buf, int len) { return tostr(h, t, buf, len, CVT_WRITE); }
int lsTermToStrQA(void *h, int t, char *buf, int len) { return tostr(h, t, buf, len, CVT_WRITEQ); }

int lsStrTermLen(void *h, int t) {
  ENTER(1);
  LEAVE(textlen(e, (term_t)t));
}

int lsGetTermType(void *h, int t) {
  ENTER(1);
  LEAVE(type((term_t)t));
}

int lsGetTerm(void *h, int t, int type, void *buf) {
  ENTER(1);
  LEAVE(astext(e, (term_t)t, type, buf));
}

int lsGetArgType(void *h, int t, int num) {
  ENTER(1);
  term_t a = arg(e, t, num);
  LEAVE(a ? type(a) : -1);
}

int lsStrArgLen(void *h, int t, int num) {
  ENTER(1);
  term_t a = arg(e, t, num);
  LEAVE(a ? textlen(e, a) : -1);
}

int lsGetArg(void *h, int t, int num, int type, void *buf) {
  ENTER(1);
  term_t a = arg(e, t, num);
  LEAVE(a ? astext(e, a, type, buf) : -1);
}

/* the tail of a list while it is a list again, else 0 */
int lsGetTail(void *h, int t) {
  ENTER(0);
  term_t a = PL_new_term_ref();
  int r = !PL_is_pair((term_t)t) ? fault(e, API, 0, "not a list"), 0
    : PL_get_arg(2, (term_t)t, a) && PL_is_pair(a) ? (int)a : 0;
  LEAVE(r);
}

//------------------------------------
static foreign_t called(term_t t0, int arity, control_t ctx) {
  predicate_t p = PL_foreign_context_predicate(ctx);
  xpred *x; term_t parm; int n, r;
  pthread_mutex_lock(&lock);
  for (x = xpreds; x && x->p != p; x = x->next);
  pthread_mutex_unlock(&lock);
  if (!x) return FALSE;
  parm = x->e->parm; n = x->e->arity;
  x->e->parm = t0; x->e->arity = arity;
  r = x->f(x->data);
  x->e->parm = parm; x->e->arity = n;
  return r;
}

int lsAddPredA(void *h, char *name, int arity, lspred f, void *data) {
  ENTER(1);
  xpred *x;
  if (!PL_register_foreign_in_module(e->name, name, arity, called, PL_FA_VARARGS))
    LEAVE(fault(e, API, 0, "cannot add %s/%d", name, arity));
  x = malloc(sizeof *x);
  x->p = PL_predicate(name, arity, e->name); x->e = e; x->f = f; x->data = data;
  pthread_mutex_lock(&lock);
  x->next = xpreds; xpreds = x;
  pthread_mutex_unlock(&lock);
  LEAVE(0);
}

int lsGetParm(void *h, int num, int type, void *buf) {
  ENTER(1);
  term_t p = parm(e, num);
  LEAVE(p ? astext(e, p, type, buf) : -1);
}

int lsStrParmLen(void *h, int num) {
  ENTER(1);
  term_t p = parm(e, num);
  LEAVE(p ? textlen(e, p) : -1);
}

int lsGetParmType(void *h, int num) {
  ENTER(1);
  term_t p = parm(e, num);
  LEAVE(p ? type(p) : -1);
}

int lsUnifyParm(void *h, int num, int type, void *s) {
  ENTER(1);
  term_t p = parm(e, num);
  int r = !p ? -1 : type == dASTR || type == dAATOM
    ? PL_unify_chars(p, (type == dASTR ? PL_STRING : PL_ATOM) | REP_UTF8, (size_t)-1, s)
    : fault(e, API, 0, "cannot unify as type %d", type);
  LEAVE(r);
}

//------------------------------------
/* The runtime registration is a licence check: it always refuses and changes nothing. */
int RegisterRuntime(void *h, unsigned method, char *proxies, char *id) { return -1; }

int lsGetExceptRC(void *h) { return h ? ((eng *)h)->rc : -1; }
int lsGetExceptType(void *h) { return h ? ((eng *)h)->type : -1; }
int lsGetExceptLineno(void *h) { return h ? ((eng *)h)->line : -1; }
int lsGetExceptMsgA(void *h, char *buf, int len) {
  if (!h) return -1;
  snprintf(buf, len, "%s", ((eng *)h)->msg);
  return 0;
}
