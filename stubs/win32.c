/*
 * Stand-in for the Windows kernel32.dll and advapi32.dll entry points that the product declares,
 * so that it runs under Mono on Linux. Windows itself is not rebuilt: this is a plain stand-in that
 * does the real work for the calls the code makes.
 *  - Job objects: processes assigned to a kill-on-close job, and all their descendants, are ended
 *    and reaped when the job handle closes. The creator of a job becomes a child subreaper so that
 *    orphaned descendants can be reaped (PID 1 here reaps nothing).
 *  - CreateProcess (suspended start, Windows command line, a .exe runs through mono), ResumeThread,
 *    TerminateProcess, CloseHandle; processes that end by themselves are reaped by a thread.
 *  - GetNamedPipeServerProcessId: the pid at the other end of the pipe's Unix socket.
 *  - MoveFileEx with MOVEFILE_DELAY_UNTIL_REBOOT: recorded in the stand-in's folder.
 *  - A service control manager kept in a folder: <root>/.win32stub/services/<name>, where root is
 *    $WIN32_STUB_ROOT or the current folder, the folder that stands for the machine. A .NET service
 *    image starts under Mono's mono-service, detached, in that folder.
 * Errors are reported the Windows way: FALSE or NULL, with the error code left in errno, which is
 * what Marshal.GetLastWin32Error reads under Mono.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define MONO "/usr/bin/mono"
#define MONO_SERVICE "/usr/lib/mono/4.5/mono-service.exe"
#define MAX_HANDLES 1024
#define MAX_MEMBERS 64
#define MAX_PIDS 1024
#define ERROR_INVALID_HANDLE 6
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_SERVICE_EXISTS 1073

typedef uint16_t wchar;
enum { H_FREE, H_JOB, H_PROCESS, H_THREAD, H_SCM, H_SERVICE };
struct handle {
	int type, kill_on_close, resume_fd, count;
	pid_t pid, members[MAX_MEMBERS];
	char name[256];
};
static struct handle table[MAX_HANDLES];
static pid_t reaping[MAX_PIDS];
static int reaping_count, reaper_started;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

uint32_t ResumeThread (void *thread);
static void *fail (int code) { errno = code; return NULL; }
static int fail_false (int code) { errno = code; return 0; }

static void *new_handle (int type, pid_t pid, const char *name) {
	pthread_mutex_lock (&lock);
	for (int i = 0; i < MAX_HANDLES; i++)
		if (table[i].type == H_FREE) {
			memset (&table[i], 0, sizeof table[i]);
			table[i].type = type; table[i].pid = pid; table[i].resume_fd = -1;
			if (name) snprintf (table[i].name, sizeof table[i].name, "%s", name);
			pthread_mutex_unlock (&lock);
			return (void *)(intptr_t)(0x51000 + i * 4);
		}
	pthread_mutex_unlock (&lock);
	return fail (ENFILE);
}

static struct handle *get (void *h, int type) {
	intptr_t i = ((intptr_t)h - 0x51000) / 4;
	if ((intptr_t)h < 0x51000 || i >= MAX_HANDLES || ((intptr_t)h & 3) || table[i].type != type) return NULL;
	return &table[i];
}

/* UTF-16 (what Mono passes for CharSet.Unicode) to UTF-8 and back. */
static void narrow (const wchar *w, char *out, size_t cap) {
	size_t n = 0;
	for (; w && *w && n + 4 < cap; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
		if (c < 0x80) out[n++] = c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
		else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
	}
	out[n] = 0;
}

static size_t widen (const char *s, wchar *out) {
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (*p) {
		uint32_t c = *p++;
		if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
		else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
		else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
		if (c >= 0x10000) { if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); } n += 2; }
		else { if (out) out[n] = c; n++; }
	}
	if (out) out[n] = 0;
	return n + 1;
}

/* Splits a Windows command line by the rules of CommandLineToArgvW. */
static int split_command (const char *line, char *buffer, char **argv, int max) {
	int argc = 0;
	const char *p = line;
	while (argc < max - 1) {
		while (*p == ' ' || *p == '\t') p++;
		if (!*p) break;
		argv[argc++] = buffer;
		int quoted = 0;
		while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
			int slashes = 0;
			while (*p == '\\') { slashes++; p++; }
			if (*p == '"') {
				for (int i = 0; i < slashes / 2; i++) *buffer++ = '\\';
				if (slashes % 2) *buffer++ = '"';
				else quoted = !quoted;
				p++;
			} else
				for (int i = 0; i < slashes; i++) *buffer++ = '\\';
			if (*p && *p != '"' && *p != '\\' && (quoted || (*p != ' ' && *p != '\t'))) *buffer++ = *p++;
		}
		*buffer++ = 0;
	}
	argv[argc] = NULL;
	return argc;
}

static int is_exe (const char *path) {
	size_t n = strlen (path);
	return n > 4 && strcasecmp (path + n - 4, ".exe") == 0;
}

/* The state letter of /proc/<pid>/stat and its parent; 0 when the process is gone. */
static char proc_state (pid_t pid, pid_t *parent) {
	char path[64], text[512];
	snprintf (path, sizeof path, "/proc/%d/stat", (int)pid);
	int fd = open (path, O_RDONLY | O_CLOEXEC);
	if (fd < 0) return 0;
	ssize_t n = read (fd, text, sizeof text - 1);
	close (fd);
	if (n <= 0) return 0;
	text[n] = 0;
	char *end = strrchr (text, ')'), state = 0;
	int ppid = 0;
	if (!end || sscanf (end + 1, " %c %d", &state, &ppid) != 2) return 0;
	if (parent) *parent = ppid;
	return state;
}

static int running (pid_t pid) {
	char state = pid > 0 ? proc_state (pid, NULL) : 0;
	return state && state != 'Z' && state != 'X';
}

static void *reaper (void *unused) {
	for (;;) {
		pthread_mutex_lock (&lock);
		for (int i = 0; i < reaping_count; i++)
			if (waitpid (reaping[i], NULL, WNOHANG) == reaping[i] || (errno == ECHILD && !proc_state (reaping[i], NULL)))
				reaping[i--] = reaping[--reaping_count];
		pthread_mutex_unlock (&lock);
		usleep (100000);
	}
	return unused;
}

static void track (pid_t pid) {
	pthread_mutex_lock (&lock);
	if (reaping_count < MAX_PIDS) reaping[reaping_count++] = pid;
	if (!reaper_started) {
		pthread_t thread;
		reaper_started = pthread_create (&thread, NULL, reaper, NULL) == 0;
		if (reaper_started) pthread_detach (thread);
	}
	pthread_mutex_unlock (&lock);
}

/* ---- kernel32: job objects and processes ---- */

void *CreateJobObject (void *attributes, const wchar *name) {
	prctl (PR_SET_CHILD_SUBREAPER, 1);
	return new_handle (H_JOB, 0, NULL);
}

/* JOBOBJECT_EXTENDED_LIMIT_INFORMATION: LimitFlags lies at offset 16 of the basic part. */
int SetInformationJobObject (void *job, int type, const unsigned char *info, unsigned size) {
	struct handle *j = get (job, H_JOB);
	if (!j) return fail_false (ERROR_INVALID_HANDLE);
	if (type != 9 || size < 144) return fail_false (87);
	uint32_t flags;
	memcpy (&flags, info + 16, sizeof flags);
	j->kill_on_close = (flags & 0x2000) != 0;
	return 1;
}

int AssignProcessToJobObject (void *job, void *process) {
	struct handle *j = get (job, H_JOB), *p = get (process, H_PROCESS);
	if (!j || !p) return fail_false (ERROR_INVALID_HANDLE);
	if (j->count == MAX_MEMBERS) return fail_false (8);
	j->members[j->count++] = p->pid;
	return 1;
}

/* Ends every member of the job and every descendant of theirs, then reaps them. */
static void end_job (struct handle *j) {
	pid_t all[MAX_PIDS];
	int count = 0;
	for (int i = 0; i < j->count; i++) all[count++] = j->members[i];
	/* Stopped processes cannot fork, so the tree is frozen before it is ended. */
	for (int round = 0, found = 1; found && round < 20; round++) {
		for (int i = 0; i < count; i++) kill (all[i], SIGSTOP);
		found = 0;
		DIR *proc = opendir ("/proc");
		struct dirent *entry;
		while (proc && (entry = readdir (proc)) && count < MAX_PIDS) {
			pid_t pid = atoi (entry->d_name), parent = 0;
			if (pid <= 0 || !proc_state (pid, &parent)) continue;
			int known = 0, child = 0;
			for (int i = 0; i < count; i++) { known |= all[i] == pid; child |= all[i] == parent; }
			if (child && !known) { all[count++] = pid; found = 1; }
		}
		if (proc) closedir (proc);
	}
	for (int i = 0; i < count; i++) kill (all[i], SIGKILL);
	/* Orphans come to this process, the subreaper, once their parent is gone. */
	for (int tries = 0; tries < 300; tries++) {
		int left = 0;
		for (int i = 0; i < count; i++) {
			if (!all[i]) continue;
			if (waitpid (all[i], NULL, WNOHANG) == all[i] || !proc_state (all[i], NULL)) all[i] = 0;
			else left++;
		}
		if (!left) return;
		usleep (10000);
	}
	for (int i = 0; i < count; i++) if (all[i]) track (all[i]);
}

int CloseHandle (void *handle) {
	intptr_t i = ((intptr_t)handle - 0x51000) / 4;
	if ((intptr_t)handle < 0x51000 || i >= MAX_HANDLES || table[i].type == H_FREE) return fail_false (ERROR_INVALID_HANDLE);
	if (table[i].type == H_JOB && table[i].kill_on_close) end_job (&table[i]);
	if (table[i].resume_fd >= 0) close (table[i].resume_fd);
	table[i].type = H_FREE;
	return 1;
}

struct process_information { void *process, *thread; uint32_t process_id, thread_id; };

int CreateProcess (const wchar *application, wchar *command, void *process_attributes, void *thread_attributes,
	int inherit, uint32_t flags, void *environment, const wchar *folder, void *startup, struct process_information *info)
{
	static char line[32768], buffer[32768], app[4096], cwd[4096];
	char *args[256], *argv[258];
	narrow (application, app, sizeof app);
	narrow (command, line, sizeof line);
	narrow (folder, cwd, sizeof cwd);
	int argc = split_command (line, buffer, args, 256), n = 0;
	if (!app[0] && argc) snprintf (app, sizeof app, "%s", args[0]);
	if (access (app, F_OK) != 0) return fail_false (2);
	if (is_exe (app)) argv[n++] = MONO;
	argv[n++] = app;
	for (int i = 1; i < argc; i++) argv[n++] = args[i];
	argv[n] = NULL;
	int gate[2];
	if (pipe2 (gate, O_CLOEXEC) != 0) return 0;
	int suspended = (flags & 4) != 0;
	long last = sysconf (_SC_OPEN_MAX);
	pid_t pid = fork ();
	if (pid < 0) { int error = errno; close (gate[0]); close (gate[1]); return fail_false (error); }
	if (pid == 0) {
		char go = 0;
		close (gate[1]);
		if (suspended && read (gate[0], &go, 1) != 1) _exit (1);
		for (long fd = 3; fd < last && fd < 65536; fd++) close (fd);
		if (cwd[0] && chdir (cwd) != 0) _exit (127);
		execv (argv[0], argv);
		_exit (127);
	}
	close (gate[0]);
	track (pid);
	info->process = new_handle (H_PROCESS, pid, NULL);
	info->thread = new_handle (H_THREAD, pid, NULL);
	get (info->thread, H_THREAD)->resume_fd = gate[1];
	if (!suspended) { ResumeThread (info->thread); }
	info->process_id = info->thread_id = pid;
	return 1;
}

uint32_t ResumeThread (void *thread) {
	struct handle *t = get (thread, H_THREAD);
	if (!t) { errno = ERROR_INVALID_HANDLE; return UINT32_MAX; }
	if (t->resume_fd < 0) return 0;
	if (write (t->resume_fd, "g", 1) != 1) return UINT32_MAX;
	close (t->resume_fd);
	t->resume_fd = -1;
	return 1;
}

int TerminateProcess (void *process, uint32_t code) {
	struct handle *p = get (process, H_PROCESS);
	if (!p) return fail_false (ERROR_INVALID_HANDLE);
	return kill (p->pid, SIGKILL) == 0;
}

int GetNamedPipeServerProcessId (intptr_t pipe, uint32_t *pid) {
	struct ucred peer;
	socklen_t size = sizeof peer;
	if (getsockopt ((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return fail_false (ERROR_INVALID_HANDLE);
	*pid = peer.pid;
	return 1;
}

/* ---- the stand-in's folder ---- */

static void root_path (char *out, size_t cap, const char *name) {
	char cwd[4096];
	const char *root = getenv ("WIN32_STUB_ROOT");
	if (!root || !*root) root = getcwd (cwd, sizeof cwd) ? cwd : ".";
	snprintf (out, cap, "%s/.win32stub%s%s", root, name ? "/" : "", name ? name : "");
}

int MoveFileEx (const wchar *source, const wchar *target, int flags) {
	char from[4096], to[4096], path[4096];
	narrow (source, from, sizeof from);
	narrow (target, to, sizeof to);
	if (!(flags & 4)) return rename (from, to) == 0;
	root_path (path, sizeof path, NULL);
	mkdir (path, 0755);
	root_path (path, sizeof path, "pending-reboot");
	FILE *f = fopen (path, "a");
	if (!f) return 0;
	char full[4096];
	fprintf (f, "%s|%s\n", realpath (from, full) ? full : from, to);
	fclose (f);
	return 1;
}

/* ---- advapi32: the service control manager ---- */

struct service { uint32_t type, start, error; pid_t pid; char image[4096], display[512], description[1024]; };

static void service_path (char *out, size_t cap, const char *name) {
	char folder[4096];
	root_path (folder, sizeof folder, "services");
	snprintf (out, cap, "%s/%s", folder, name);
}

static int load (const char *name, struct service *s) {
	char path[4096], row[4096];
	service_path (path, sizeof path, name);
	FILE *f = fopen (path, "r");
	if (!f) return 0;
	memset (s, 0, sizeof *s);
	while (fgets (row, sizeof row, f)) {
		row[strcspn (row, "\n")] = 0;
		char *value = strchr (row, '=');
		if (!value) continue;
		*value++ = 0;
		if (!strcmp (row, "type")) s->type = strtoul (value, NULL, 10);
		else if (!strcmp (row, "start")) s->start = strtoul (value, NULL, 10);
		else if (!strcmp (row, "error")) s->error = strtoul (value, NULL, 10);
		else if (!strcmp (row, "pid")) s->pid = atoi (value);
		else if (!strcmp (row, "image")) snprintf (s->image, sizeof s->image, "%s", value);
		else if (!strcmp (row, "display")) snprintf (s->display, sizeof s->display, "%s", value);
		else if (!strcmp (row, "description")) snprintf (s->description, sizeof s->description, "%s", value);
	}
	fclose (f);
	return 1;
}

static int save (const char *name, const struct service *s) {
	char path[4096], temporary[4200];
	service_path (path, sizeof path, name);
	snprintf (temporary, sizeof temporary, "%s.%d", path, (int)getpid ());
	FILE *f = fopen (temporary, "w");
	if (!f) return 0;
	fprintf (f, "type=%u\nstart=%u\nerror=%u\npid=%d\nimage=%s\ndisplay=%s\ndescription=%s\n",
		s->type, s->start, s->error, (int)s->pid, s->image, s->display, s->description);
	fclose (f);
	chmod (temporary, 0644);
	return rename (temporary, path) == 0;
}

void *OpenSCManager (const wchar *machine, const wchar *database, uint32_t access) {
	char path[4096];
	root_path (path, sizeof path, NULL);
	mkdir (path, 0755);
	root_path (path, sizeof path, "services");
	mkdir (path, 0755);
	return new_handle (H_SCM, 0, NULL);
}

void *OpenService (void *manager, const wchar *service, uint32_t access) {
	char name[256];
	struct service s;
	if (!get (manager, H_SCM)) return fail (ERROR_INVALID_HANDLE);
	narrow (service, name, sizeof name);
	if (!load (name, &s)) return fail (ERROR_SERVICE_DOES_NOT_EXIST);
	return new_handle (H_SERVICE, 0, name);
}

void *CreateService (void *manager, const wchar *service, const wchar *display, uint32_t access, uint32_t type,
	uint32_t start, uint32_t error, const wchar *binary, const wchar *group, void *tag, const wchar *dependencies,
	const wchar *account, const wchar *password)
{
	char name[256];
	struct service s = { type, start, error, 0 };
	if (!get (manager, H_SCM)) return fail (ERROR_INVALID_HANDLE);
	narrow (service, name, sizeof name);
	if (load (name, &s)) return fail (ERROR_SERVICE_EXISTS);
	narrow (binary, s.image, sizeof s.image);
	narrow (display, s.display, sizeof s.display);
	if (!save (name, &s)) return NULL;
	return new_handle (H_SERVICE, 0, name);
}

static struct handle *open_service (void *handle, struct service *s) {
	struct handle *h = get (handle, H_SERVICE);
	if (!h) return fail (ERROR_INVALID_HANDLE);
	if (!load (h->name, s)) return fail (ERROR_SERVICE_DOES_NOT_EXIST);
	return h;
}

int ChangeServiceConfig (void *service, uint32_t type, uint32_t start, uint32_t error, const wchar *binary,
	const wchar *group, void *tag, const wchar *dependencies, const wchar *account, const wchar *password, const wchar *display)
{
	struct service s;
	struct handle *h = open_service (service, &s);
	if (!h) return 0;
	if (type != UINT32_MAX) s.type = type;
	if (start != UINT32_MAX) s.start = start;
	if (error != UINT32_MAX) s.error = error;
	if (binary) narrow (binary, s.image, sizeof s.image);
	if (display) narrow (display, s.display, sizeof s.display);
	return save (h->name, &s);
}

/* Level 1: SERVICE_DESCRIPTION, whose first field points at the text. */
int ChangeServiceConfig2 (void *service, uint32_t level, const wchar **description) {
	struct service s;
	struct handle *h = open_service (service, &s);
	if (!h) return 0;
	if (level != 1) return fail_false (124);
	narrow (*description, s.description, sizeof s.description);
	for (char *c = s.description; *c; c++) if (*c == '\n') *c = ' ';
	return save (h->name, &s);
}

/* QUERY_SERVICE_CONFIG as the caller lays it out (64 bytes on x64), followed by its strings. */
struct service_config { uint32_t type, start, error; wchar *binary, *group; uint32_t tag; wchar *dependencies, *account, *display; };

int QueryServiceConfig (void *service, unsigned char *buffer, int size, int *needed) {
	struct service s;
	if (!open_service (service, &s)) return 0;
	const char *texts[] = { s.image, "", "", "LocalSystem", s.display };
	size_t total = sizeof (struct service_config);
	for (int i = 0; i < 5; i++) total += widen (texts[i], NULL) * sizeof (wchar);
	*needed = (int)total;
	if (!buffer || size < (int)total) return fail_false (ERROR_INSUFFICIENT_BUFFER);
	struct service_config *c = (struct service_config *)buffer;
	wchar *strings[5], *next = (wchar *)(buffer + sizeof *c);
	for (int i = 0; i < 5; i++) { strings[i] = next; next += widen (texts[i], next); }
	c->type = s.type; c->start = s.start; c->error = s.error; c->tag = 0;
	c->binary = strings[0]; c->group = strings[1]; c->dependencies = strings[2]; c->account = strings[3]; c->display = strings[4];
	return 1;
}

/* SERVICE_STATUS_PROCESS: state 4 (running) with the pid while the process lives, else 1 (stopped). */
int QueryServiceStatusEx (void *service, int level, uint32_t *status, int size, int *needed) {
	struct service s;
	*needed = 36;
	if (!open_service (service, &s)) return 0;
	if (level != 0 || size < 36) return fail_false (ERROR_INSUFFICIENT_BUFFER);
	int alive = running (s.pid);
	memset (status, 0, 36);
	status[0] = s.type;
	status[1] = alive ? 4 : 1;
	status[2] = alive ? 5 : 0;
	status[7] = alive ? s.pid : 0;
	return 1;
}

int StartService (void *service, int count, const wchar **arguments) {
	static char buffer[8192], folder[4096], lockfile[4200], logfile[4200], lockoption[4300];
	char *args[256], *argv[262];
	struct service s;
	struct handle *h = open_service (service, &s);
	if (!h) return 0;
	if (running (s.pid)) return fail_false (ERROR_SERVICE_ALREADY_RUNNING);
	int argc = split_command (s.image, buffer, args, 256), n = 0;
	if (!argc || access (args[0], F_OK) != 0) return fail_false (2);
	root_path (folder, sizeof folder, NULL);
	snprintf (lockfile, sizeof lockfile, "%s/services/%s.lock", folder, h->name);
	snprintf (logfile, sizeof logfile, "%s/services/%s.out", folder, h->name);
	snprintf (lockoption, sizeof lockoption, "-l:%s", lockfile);
	unlink (lockfile);
	if (is_exe (args[0])) { argv[n++] = MONO; argv[n++] = MONO_SERVICE; argv[n++] = lockoption; }
	for (int i = 0; i < argc; i++) argv[n++] = args[i];
	argv[n] = NULL;
	folder[strlen (folder) - strlen ("/.win32stub")] = 0;
	int report[2];
	if (pipe2 (report, O_CLOEXEC) != 0) return 0;
	long last = sysconf (_SC_OPEN_MAX);
	pid_t first = fork ();
	if (first < 0) { close (report[0]); close (report[1]); return 0; }
	if (first == 0) {
		/* Detached: a new session, and the starter's child exits at once. */
		setsid ();
		pid_t pid = fork ();
		if (pid != 0) { if (write (report[1], &pid, sizeof pid) < 0) _exit (1); _exit (0); }
		int out = open (logfile, O_WRONLY | O_CREAT | O_APPEND, 0644), in = open ("/dev/null", O_RDONLY);
		dup2 (in, 0); dup2 (out, 1); dup2 (out, 2);
		for (long fd = 3; fd < last && fd < 65536; fd++) close (fd);
		if (chdir (folder) != 0) _exit (127);
		execv (argv[0], argv);
		_exit (127);
	}
	close (report[1]);
	pid_t pid = 0;
	ssize_t got = read (report[0], &pid, sizeof pid);
	close (report[0]);
	waitpid (first, NULL, 0);
	if (got != sizeof pid || pid <= 0) return fail_false (1053);
	s.pid = pid;
	return save (h->name, &s);
}

/* Control 1 (stop) sends SIGTERM, on which mono-service calls OnStop. */
int ControlService (void *service, uint32_t control, uint32_t *status) {
	struct service s;
	if (!open_service (service, &s)) return 0;
	if (!running (s.pid)) return fail_false (ERROR_SERVICE_NOT_ACTIVE);
	if (control == 1 && kill (s.pid, SIGTERM) != 0) return 0;
	memset (status, 0, 28);
	status[0] = s.type; status[1] = control == 1 ? 3 : 4;
	return 1;
}

int DeleteService (void *service) {
	char path[4096];
	struct service s;
	struct handle *h = open_service (service, &s);
	if (!h) return 0;
	service_path (path, sizeof path, h->name);
	return unlink (path) == 0;
}

int CloseServiceHandle (void *handle) {
	struct handle *h = get (handle, H_SCM);
	if (!h) h = get (handle, H_SERVICE);
	if (!h) return fail_false (ERROR_INVALID_HANDLE);
	h->type = H_FREE;
	return 1;
}
