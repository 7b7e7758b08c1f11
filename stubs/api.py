#!/usr/bin/python3
"""STAND-IN for the ObvaNo web API, the IBPT "De Olho no Imposto" products API and the NF-e
authorization service, for machines that cannot reach them.

One HTTP server on 127.0.0.1 (the program reaches it as its http_proxy). Its state is a JSON file
that a tester can fill and read:
  afv_pedidos: [{Codigo, CNPJ, CodCliente, CodEmp, CodVendedor, Usuario, TotalVenda, Observacao,
                 DataMovimento, DataHoraMovimento, Status ("P" pending, "I" integrated), Itens: [...], Receber: [...]}]
  ncm: {"<ncm>": {"Descricao", "Nacional", "Importado", "Estadual": {"<UF>": rate}}}
  vendas / itens / receber / clientes / produtos / afv_carga: what Tarefas synced, per CNPJ
  nfe: the notes authorized, per access key
cliente/buscar/{cnpj} answers from the Cliente table of the cloud database.
Usage: api.py --port N --state FILE --pg-host DIR --pg-port N --nuvem BANCO
"""
import argparse, json, os, re, threading, xml.etree.ElementTree as ET
from decimal import Decimal
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote
import psycopg2

ARGS = None
LOCK = threading.Lock()
NFE = "{http://www.portalfiscal.inf.br/nfe}"
SYNC = {("vendas",): ("vendas", "CodVenda"), ("vendas", "itens"): ("itens", "CodVendaC"), ("contasReceber",): ("receber", "CodVendaC"),
        ("clientes", "upsert"): ("clientes", "CodCliente"), ("produtos", "upsert"): ("produtos", "CodProduto")}


def load():
    if not os.path.exists(ARGS.state):
        return {}
    with open(ARGS.state, encoding="utf-8") as f:
        return json.load(f)


def save(state):
    with open(ARGS.state, "w", encoding="utf-8") as f:
        json.dump(state, f, ensure_ascii=False, indent=1, default=str)


def digits(text):
    return re.sub(r"\D", "", text or "")


def cliente_nuvem(cnpj):
    con = psycopg2.connect(host=ARGS.pg_host, port=ARGS.pg_port, user="postgres", dbname=ARGS.nuvem.lower())
    try:
        cur = con.cursor()
        cur.execute("SELECT codigo, nome, bloqueiavendacrediario, nivel, clientemensalista FROM cliente "
                    "WHERE regexp_replace(cpf, '\\D', '', 'g') = %s", (cnpj,))
        row = cur.fetchone()
    finally:
        con.close()
    if not row:
        return None
    return {"Codigo": str(row[0]), "Nome": row[1], "BloqueiaVendaCrediario": row[2], "Nivel": row[3], "ClienteMensalista": row[4]}


def digito_chave(chave43):
    soma, peso = 0, 2
    for c in reversed(chave43):
        soma += int(c) * peso
        peso = 2 if peso == 9 else peso + 1
    resto = soma % 11
    return 0 if resto < 2 else 11 - resto


def autoriza_nfe(state, xml):
    """Checks the NF-e it is sent and answers authorized with a protocol, or rejected with the reason."""
    def retorno(cstat, motivo, prot=""):
        return "<retorno><cStat>%s</cStat><xMotivo>%s</xMotivo><nProt>%s</nProt></retorno>" % (cstat, motivo, prot)
    try:
        inf = ET.fromstring(xml).find(NFE + "infNFe")
        chave = inf.get("Id", "")[3:]
    except (ET.ParseError, AttributeError):
        return retorno(225, "Rejeição: Falha no Schema XML da NF-e")
    if len(chave) != 44 or not chave.isdigit() or digito_chave(chave[:43]) != int(chave[43]):
        return retorno(502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes")
    itens = [Decimal(det.findtext(NFE + "prod/" + NFE + "vProd")) for det in inf.findall(NFE + "det")]
    if not itens:
        return retorno(225, "Rejeição: NF-e sem itens")
    tot = inf.find(NFE + "total/" + NFE + "ICMSTot")
    if Decimal(tot.findtext(NFE + "vProd")) != sum(itens):
        return retorno(531, "Rejeição: Total da BC ICMS difere do somatório dos itens")
    if Decimal(tot.findtext(NFE + "vNF")) != sum(itens):
        return retorno(610, "Rejeição: Total da NF difere do somatório dos Valores compõe o valor Total da NF.")
    notas = state.setdefault("nfe", {})
    if chave in notas:
        return retorno(539, "Rejeição: Duplicidade de NF-e")
    prot = chave[:2] + "1" + chave[2:4] + str(len(notas) + 1).zfill(10)
    notas[chave] = {"nProt": prot, "vNF": tot.findtext(NFE + "vNF"), "CNPJ": chave[6:20]}
    return retorno(100, "Autorizado o uso da NF-e", prot)


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def answer(self, code, body, kind="application/json"):
        data = (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False, default=str)).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode("utf-8") if n else ""

    def route(self, method):
        url = urlsplit(self.path)
        path = [unquote(p) for p in url.path.strip("/").split("/")]
        if path[:1] == ["api"]:
            path = path[1:]
        with LOCK:
            state = load()
            code, body, kind = self.dispatch(method, path, parse_qs(url.query), state)
            if method != "GET":
                save(state)
        self.answer(code, body, kind)

    def dispatch(self, method, p, query, state):
        if method == "GET" and p[:2] == ["cliente", "buscar"] and len(p) == 3:
            cliente = cliente_nuvem(digits(p[2]))
            return (200, cliente, "application/json") if cliente else (404, {"erro": "Cliente não encontrado"}, "application/json")
        if method == "GET" and p[-1] == "produtos" and "codigo" in query:
            return self.ibpt(query, state)
        if method == "POST" and p[-2:] == ["nfe", "autorizacao"]:
            return 200, autoriza_nfe(state, self.body()), "application/xml"
        if p[:1] == ["sync"]:
            return self.sync(method, p[1:], state)
        return 404, {"erro": "rota desconhecida"}, "application/json"

    def ibpt(self, query, state):
        token = state.get("ibpt_token")
        if token and query.get("token", [""])[0] != token:
            return 403, {"erro": "token inválido"}, "application/json"
        ncm = query["codigo"][0]
        uf = query.get("uf", [""])[0]
        dado = state.get("ncm", {}).get(ncm)
        if not dado or uf not in dado.get("Estadual", {}):
            return 404, {"erro": "NCM não encontrado"}, "application/json"
        return 200, {"Codigo": ncm, "UF": uf, "EX": int(query.get("ex", ["0"])[0] or 0), "Descricao": dado.get("Descricao", ""),
                     "Nacional": dado["Nacional"], "Estadual": dado["Estadual"][uf], "Importado": dado["Importado"]}, "application/json"

    def sync(self, method, p, state):
        j = "application/json"
        if method == "POST" and tuple(p) in SYNC:
            lista = json.loads(self.body())
            destino, chave = SYNC[tuple(p)]
            grupos = {}
            for item in lista:
                grupos.setdefault((item["CNPJ"], str(item[chave])), []).append(item)
            for (cnpj, codigo), itens in grupos.items():
                por_cnpj = state.setdefault(destino, {}).setdefault(cnpj, {})
                por_cnpj[codigo] = itens if destino in ("itens", "receber") else itens[-1]
            return 200, {"recebidos": len(lista)}, j
        if p[:2] == ["afv", "vendas"]:
            return self.afv(method, p[2:], state)
        if method == "POST" and p[:1] == ["afv"] and len(p) == 3:
            state.setdefault("afv_carga", {}).setdefault(p[1], {})[p[2]] = json.loads(self.body())
            return 200, {"recebidos": len(state["afv_carga"][p[1]][p[2]])}, j
        return 404, {"erro": "rota desconhecida"}, j

    def afv(self, method, p, state):
        j = "application/json"
        pedidos = state.setdefault("afv_pedidos", [])
        if method == "GET" and len(p) == 2 and p[0] == "proxima":
            pendentes = [x for x in pedidos if x.get("CNPJ") == p[1] and x.get("Status", "P") == "P"]
            return 200, [{k: v for k, v in x.items() if k not in ("Itens", "Receber")} for x in pendentes[:1]], j
        if method == "GET" and len(p) == 3 and p[1] in ("itens", "receber"):
            pedido = next((x for x in pedidos if str(x["Codigo"]) == p[0] and x.get("CNPJ") == p[2]), None)
            return (200, pedido.get("Itens" if p[1] == "itens" else "Receber", []), j) if pedido else (404, [], j)
        if method == "PUT" and len(p) == 2 and p[1] == "status":
            pedido = next((x for x in pedidos if str(x["Codigo"]) == p[0]), None)
            if not pedido:
                return 404, {"erro": "venda não encontrada"}, j
            pedido["Status"] = json.loads(self.body())["Status"]
            return 200, {"Codigo": pedido["Codigo"], "Status": pedido["Status"]}, j
        if method == "DELETE" and len(p) == 2:
            removidos = 0
            for grupo in ("vendas", "itens", "receber"):
                removidos += state.get(grupo, {}).get(p[0], {}).pop(p[1], None) is not None
            return 200, {"removidos": removidos}, j
        return 404, {"erro": "rota desconhecida"}, j

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_DELETE(self):
        self.route("DELETE")


def main():
    global ARGS
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8085)
    ap.add_argument("--state", required=True)
    ap.add_argument("--pg-host", required=True)
    ap.add_argument("--pg-port", type=int, required=True)
    ap.add_argument("--nuvem", required=True)
    ARGS = ap.parse_args()
    ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
