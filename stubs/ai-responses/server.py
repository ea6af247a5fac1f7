#!/usr/bin/env python3
"""Stand-in for the one AI endpoint the ledger calls: POST /v1/responses over HTTPS.

Written from its caller (AiClassifier.Request / ParseResponse). It reads the body the program sends,
takes purchase_content, merchant and allowed_categories from the JSON string in `input`, chooses a
category from allowed_categories by its own keyword rule, and answers in the shape ParseResponse
reads. A missing or blank bearer key gets 401. Nothing else of the real service is imitated.

    python3 server.py --make-cert    # writes cert.pem and key.pem (CN and SAN api.openai.com) here
    python3 server.py [--port 443]   # serves on 127.0.0.1 until stopped (Ctrl+C or kill)
"""
import http.server, json, os, ssl, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))
# Words that point to a use; a use counts only when the ledger lists it.
WORDS = {
    "消耗品": ["洗剤", "シャンプー", "ティッシュ", "トイレットペーパー", "歯ブラシ", "ラップ", "電池", "薬局", "ドラッグ"],
    "食費": ["食材", "野菜", "肉", "魚", "牛乳", "卵", "パン", "米", "スーパー"],
    "外食": ["ランチ", "ディナー", "カフェ", "喫茶", "レストラン", "定食", "ラーメン"],
    "光熱費": ["電気", "ガス", "水道"],
    "通信費": ["携帯", "スマホ", "インターネット", "通信"],
    "交通費": ["電車", "バス", "タクシー", "切符", "駅", "ガソリン"],
    "医療費": ["病院", "診察", "処方", "薬代", "歯科"],
    "衣服・美容": ["シャツ", "服", "靴", "美容院", "化粧"],
    "遊ぶお金": ["映画", "ゲーム", "遊園地", "カラオケ"],
    "教育・教養": ["本", "書籍", "参考書", "講座"],
    "地代家賃": ["家賃", "管理費"],
}


def choose(content, merchant, allowed):
    """Scores each allowed use: its own name in the text 3, a word in the content 2, in the shop 1."""
    scores = {}
    for category in allowed:
        score = 3 if category and (category in content or category in merchant) else 0
        for word in WORDS.get(category, []):
            score += 2 if word in content else 1 if word in merchant else 0
        if score:
            scores[category] = score
    if not scores:
        return "", "内容から使い道を判断できません。何を買ったかを詳しく入力してください。", "low"
    ranked = sorted(scores.items(), key=lambda kv: -kv[1])
    best, top = ranked[0]
    if len(ranked) > 1 and ranked[1][1] == top:
        return best, "複数の使い道に当たります。分けて登録するか確認してください。", "low"
    confidence = "high" if top >= 2 and any(w in content for w in WORDS.get(best, [])) else "medium"
    return best, "「" + best + "」に当たる言葉があります。", confidence


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        raw = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_POST(self):
        if self.path != "/v1/responses":
            return self.answer(404, {"error": {"message": "not found"}})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or not auth[7:].strip():
            return self.answer(401, {"error": {"message": "missing key"}})
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode("utf-8"))
            data = json.loads(request["input"])
            allowed = [c for c in data["allowed_categories"] if isinstance(c, str)]
            if request.get("text", {}).get("format", {}).get("type") != "json_schema":
                raise ValueError("format")
        except (ValueError, KeyError, TypeError):
            return self.answer(400, {"error": {"message": "bad request"}})
        category, reason, confidence = choose(data.get("purchase_content") or "", data.get("merchant") or "", allowed)
        text = json.dumps({"category": category, "reason": reason, "confidence": confidence}, ensure_ascii=False)
        self.answer(200, {"object": "response", "status": "completed", "model": request.get("model"),
                          "output": [{"type": "message", "role": "assistant",
                                      "content": [{"type": "output_text", "text": text}]}]})


def main():
    cert, key = os.path.join(HERE, "cert.pem"), os.path.join(HERE, "key.pem")
    if "--make-cert" in sys.argv:
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", "/CN=api.openai.com",
                        "-addext", "subjectAltName=DNS:api.openai.com", "-keyout", key, "-out", cert], check=True)
        return
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 443
    server = http.server.ThreadingHTTPServer(("localhost", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("AI stand-in listening on https://localhost:%d/v1/responses" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
