/* Stand-in for VEO.exe, the desktop app that the launcher starts and sends links to.
   It logs its arguments to VEO.log beside itself, then serves localhost port 8084 until it
   is ended: each HTTP request is logged and answered 200 with a body naming its path. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <libgen.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <sys/socket.h>

static char logpath[4096];

static void logline(const char *text) {
	FILE *f = fopen(logpath, "a");
	if (f) { fprintf(f, "%s\n", text); fclose(f); }
}

int main(int argc, char **argv) {
	char exe[4000] = "", line[8192] = "started:", buf[8192], method[16], path[4096], reply[8192];
	if (readlink("/proc/self/exe", exe, sizeof exe - 1) < 0) return 1;
	snprintf(logpath, sizeof logpath, "%s/VEO.log", dirname(exe));
	for (int i = 1; i < argc; i++)
		snprintf(line + strlen(line), sizeof line - strlen(line), " [%s]", argv[i]);
	logline(line);

	int server = socket(AF_INET, SOCK_STREAM, 0), on = 1;
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(8084) };
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	if (bind(server, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(server, 16) < 0) { perror("VEO: port 8084"); return 1; }
	for (;;) {
		int client = accept(server, NULL, NULL);
		if (client < 0) continue;
		ssize_t n = read(client, buf, sizeof buf - 1);
		if (n > 0 && (buf[n] = 0, sscanf(buf, "%15s %4095s", method, path) == 2)) {
			snprintf(line, sizeof line, "request: %s %s", method, path);
			logline(line);
			snprintf(buf, sizeof buf, "VEO stand-in got %s\n", path);
			int len = snprintf(reply, sizeof reply, "HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n%s", strlen(buf), buf);
			write(client, reply, len);
		}
		close(client);
	}
}
