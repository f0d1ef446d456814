#!/usr/bin/env python3
"""Stand-in, on 127.0.0.1, for the error-check services WelbeVio talks to: LanguageTool's
POST /v2/check and the AI services' endpoints (Gemini generateContent, Claude /v1/messages,
ChatGPT /v1/chat/completions). It checks spelling for real with Debian's hunspell and its uk, ru
and en dictionaries (hunspell-uk, hunspell-ru, hunspell-en-us) and answers each API in its own
format; the AI answers carry the corrected text built from the first suggestions.

Usage: python3 stubs/grammar/server.py [port]   (default 8081), then
       WELBEVIO_LANGUAGETOOL_URL=http://127.0.0.1:8081 WELBEVIO_AI_URL=http://127.0.0.1:8081
LanguageTool's free limit is imitated: more than LT_LIMIT (default 20) checks a minute get 429.
"""
import json, os, re, subprocess, sys, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DICTS = {"uk": "uk_UA", "ru": "ru_RU", "en": "en_US"}
NAMES = {"uk": "Ukrainian", "ru": "Russian", "en": "English (US)"}
WORD = re.compile(r"[^\W\d_]+(?:['’][^\W\d_]+)*")
LIMIT = int(os.environ.get("LT_LIMIT", "20"))
recent = []


def detect(text):
    if re.search(r"[іїєґІЇЄҐ]", text): return "uk"
    if re.search(r"[ыэёъЫЭЁЪ]", text): return "ru"
    return "uk" if re.search(r"[а-яА-Я]", text) else "en"


def utf16(text, i):
    return len(text[:i].encode("utf-16-le")) // 2


def misspellings(text, lang):
    """[(start, end, word, suggestions)] for each word hunspell does not know (code point indices)."""
    words = list(WORD.finditer(text))
    if not words: return []
    out = subprocess.run(["hunspell", "-d", DICTS[lang], "-a", "-i", "utf-8"],
                         input="".join("^" + m.group() + "\n" for m in words),
                         capture_output=True, text=True, encoding="utf-8").stdout
    # After the banner line, one result line and one blank line per input line.
    results = [l for l in out.split("\n")[1:] if l != ""]
    found = []
    for m, r in zip(words, results):
        if r[0] in "&#":
            sugg = r.split(": ", 1)[1].split(", ") if r[0] == "&" else []
            found.append((m.start(), m.end(), m.group(), sugg))
    return found


def lt_check(text, language):
    lang = detect(text) if language in ("", "auto") else language.split("-")[0]
    lang = lang if lang in DICTS else "en"
    matches = [{"message": "Можлива орфографічна помилка." if lang == "uk" else "Possible spelling mistake found.",
                "shortMessage": "Spelling mistake", "offset": utf16(text, s), "length": utf16(text, e) - utf16(text, s),
                "replacements": [{"value": v} for v in sugg[:5]],
                "rule": {"id": "HUNSPELL_RULE", "issueType": "misspelling", "category": {"id": "TYPOS", "name": "Typos"}},
                "context": {"text": text, "offset": utf16(text, s), "length": utf16(text, e) - utf16(text, s)}}
               for s, e, w, sugg in misspellings(text, lang)]
    code = {"uk": "uk-UA", "ru": "ru-RU", "en": "en-US"}[lang]
    return {"software": {"name": "WelbeVio stand-in"},
            "language": {"name": NAMES[lang], "code": code, "detectedLanguage": {"name": NAMES[lang], "code": code}},
            "matches": matches}


def ai_answer(text):
    lang = detect(text)
    corrected, changes, last = [], [], 0
    for s, e, w, sugg in misspellings(text, lang):
        if not sugg: continue
        corrected.append(text[last:s] + sugg[0]); last = e
        changes.append({"original": w, "replacement": sugg[0], "explanation": "spelling"})
    corrected.append(text[last:])
    return json.dumps({"language": lang, "corrected": "".join(corrected), "changes": changes}, ensure_ascii=False)


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        path = urllib.parse.urlparse(self.path).path
        if path == "/v2/check":
            now = time.time()
            recent[:] = [t for t in recent if now - t < 60] + [now]
            if len(recent) > LIMIT:
                return self.reply(429, {"message": "Too many requests"})
            form = urllib.parse.parse_qs(raw)
            return self.reply(200, lt_check(form.get("text", [""])[0], form.get("language", ["auto"])[0]))
        body = json.loads(raw or "{}")
        if path.endswith(":generateContent") and path.startswith("/v1beta/models/"):
            if not self.headers.get("x-goog-api-key"): return self.reply(401, {"error": {"message": "API key missing"}})
            text = body["contents"][-1]["parts"][0]["text"]
            return self.reply(200, {"candidates": [{"content": {"role": "model", "parts": [{"text": ai_answer(text)}]},
                                                    "finishReason": "STOP"}]})
        if path == "/v1/messages":
            if not self.headers.get("x-api-key"): return self.reply(401, {"type": "error", "error": {"message": "x-api-key missing"}})
            text = body["messages"][-1]["content"]
            return self.reply(200, {"type": "message", "role": "assistant", "model": body.get("model"),
                                    "content": [{"type": "text", "text": ai_answer(text)}], "stop_reason": "end_turn"})
        if path == "/v1/chat/completions":
            if not self.headers.get("Authorization", "").startswith("Bearer "):
                return self.reply(401, {"error": {"message": "No API key provided"}})
            text = body["messages"][-1]["content"]
            return self.reply(200, {"object": "chat.completion", "model": body.get("model"), "choices": [
                {"index": 0, "message": {"role": "assistant", "content": ai_answer(text), "refusal": None}, "finish_reason": "stop"}]})
        self.reply(404, {"error": "not found"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
