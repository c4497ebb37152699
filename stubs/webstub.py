#!/usr/bin/env python3
# Stand-in for the web that Lector reaches, for this machine, which has no internet.
# An HTTP proxy on 127.0.0.1: Lector runs with http_proxy=http://127.0.0.1:PORT and
# every request it sends, whatever its host, comes here. It builds the pages of
#   www.dictionary.example  /define?word=W (definitions), /search?q=W (links to one
#                           article per example), /article/W/N (the articles)
#   www.search.example      /search?q=W (links to other hosts and back to itself)
#   www.notes.example, www.forum.example  /W (pages that name the word)
#   www.updates.example     /cgi-bin/update.cgi?cmd=GetUpdateDate&name=lector
# from the word list words.json beside it and the release date given at its start.
# Usage: python3 webstub.py PORT [RELEASE-DATE, default 2000-01-01]
import html, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "words.json"), encoding="utf-8") as f:
    WORDS = json.load(f)
RELEASE_DATE = sys.argv[2] if len(sys.argv) > 2 else "2000-01-01"
OTHER_HOSTS = ["www.notes.example", "www.forum.example"]


def page(title, body):
    return "<html><head><title>%s</title></head>\n<body>\n%s\n</body></html>\n" % (html.escape(title), body)


def dictionary(path, query):
    if path == "/define":
        word = query.get("word", [""])[0]
        if word not in WORDS:
            return page(word, "<p>No entry for %s.</p>" % html.escape(word))
        lines = ["<p>%s (%s) - %s.</p>" % (html.escape(word), pos, text) for pos, text in WORDS[word]["meanings"]]
        return page(word, '<div class="entry">\n%s\n</div>' % "\n".join(lines))
    if path == "/search":
        word = query.get("q", [""])[0]
        examples = WORDS.get(word, {}).get("examples", [])
        links = ['<a class="article" href="/article/%s/%d">Article %d</a><br>' % (quote(word), n, n + 1)
                 for n in range(len(examples))]
        return page(word, "<h1>Articles</h1>\n%s" % "\n".join(links))
    parts = path.split("/")
    if len(parts) == 4 and parts[1] == "article" and parts[2] in WORDS and parts[3].isdigit():
        examples = WORDS[parts[2]]["examples"]
        if int(parts[3]) < len(examples):
            return page(parts[2], '<h1>%s</h1>\n<p ondblclick="lookUp(this)">%s</p>'
                        % (html.escape(parts[2]), examples[int(parts[3])]))
    return None


def search(path, query):
    if path != "/search":
        return None
    word = query.get("q", [""])[0]
    links = []
    if word in WORDS:
        links = ['<a href="http://%s/%s">%s on %s</a><br>' % (host, quote(word), html.escape(word), host)
                 for host in OTHER_HOSTS]
    links.append('<a href="http://www.search.example/search?q=%s&amp;page=2">Next</a>' % quote(word))
    return page(word, "\n".join(links))


def other(host, path):
    word = path[1:]
    if word not in WORDS:
        return None
    return page(word, "<p>%s, as told on %s: %s.</p>" % (html.escape(word), host, WORDS[word]["meanings"][0][1]))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        host = (url.hostname or self.headers.get("Host", "")).split(":")[0]
        path, query = unquote(url.path), parse_qs(url.query)
        body, kind = None, "text/html"
        if host == "www.dictionary.example":
            body = dictionary(path, query)
        elif host == "www.search.example":
            body = search(path, query)
        elif host in OTHER_HOSTS:
            body = other(host, path)
        elif host == "www.updates.example" and path == "/cgi-bin/update.cgi" \
                and query.get("cmd") == ["GetUpdateDate"] and query.get("name") == ["lector"]:
            body, kind = RELEASE_DATE, "text/plain"
        data = (body if body is not None else page("Not found", "<p>Not found</p>")).encode("utf-8")
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
