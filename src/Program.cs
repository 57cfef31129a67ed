/*
 * Runs a JSON bridge over stdin/stdout. Each input line is a request with id, cmd and params,
 * dispatched to native TEF calls, and each reply is one compact JSON line that echoes the id with
 * ok plus data or error. Before any native call, process stdout is pointed at a pipe drained by a
 * background thread, and JSON goes out through a duplicate of the original stdout handle, so
 * native text can't interleave with replies. Payment, Pix and adm operations advance in steps:
 * each native answer is either a collection prompt, kept as the single pending operation and
 * returned to the caller, or a final result; 'responder' sends the answer back to the same native
 * entry point. Static state shared by all commands holds the pending prompt, the init flag and the
 * sequential numbers used for confirmation and anti-duplication.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TefBridge
{
    // Protocolo novo (iniciar/coleta) + fluxo interativo passo a passo (modo Atendimento nativo):
    //  - agrupa todas as coletas do mesmo sequencial e MOSTRA ao operador;
    //  - resposta unificada: {"automacao_coleta_retorno":"0|8|9", "automacao_coleta_informacao":"..."}
    //  - PIX: QRCODE traz EMV + dados Base64 na mensagem de resultado → extrai.
    //  - Coleta aberta é abortada automaticamente (retorno 9) no init e no finalizar.
    internal static class Program
    {
        /// <summary>
        /// At most one prompt is open at a time; Passo sets it, while responder, final results,
        /// recuperar and the automatic abort clear it, and RequireIdle refuses new operations while
        /// it is set.
        /// </summary>
        private static PendingOp _pending;   // coleta aberta aguardando 'responder'
        /// <summary>
        /// Set only by ResultadoFinalDeTransacao from a positive result sequencial; confirmar uses
        /// it when no sequencial is passed and resets it to 0 afterwards.
        /// </summary>
        private static int _lastTxSequencial;   // sequencial da última transação finalizada com sucesso
        /// <summary>
        /// Zero means no known value, so AplicarSequencial adds nothing; init and final results set
        /// it to the returned sequencial plus one, e.g. "41" gives 42.
        /// </summary>
        private static int _nextSequencial;     // próxima numeração anti-duplicidade
        /// <summary>
        /// Only read by status; no command refuses to run based on it.
        /// </summary>
        private static bool _iniciado;          // true depois do iniciar, false depois do finalizar

        private static int Main(string[] args)
        {
            try
            {
                // Sem argumento e com stdin interativo: oferece o terminal passo a passo.
                if (args.Contains("--teste") || (!Console.IsInputRedirected && !args.Contains("--json")))
                    return Interativo.Run();
                return Run();
            }
            catch (IOException)
            {
                // Exit codes: 0 when Run ends normally, 1 when a standard stream is closed, 2 for
                // any other unhandled exception.
                return 1; // stdin/stdout fechado
            }
            catch
            {
                return 2;
            }
        }

        private static int Run()
        {
            // Must precede every native call and the Console.SetOut below, since the JSON writer
            // is built on the channel this prepares.
            SaidaNativa.Sequestrar(); // ANTES de qualquer chamada à DLL: as DLLs escrevem avisos no stdout
            // No byte-order mark, so the first line the reader sees parses as plain JSON.
            var utf8 = new UTF8Encoding(false);
            // AutoFlush pushes each reply line to the reader immediately instead of waiting for a
            // buffer to fill.
            Console.SetOut(new StreamWriter(SaidaNativa.CanalJson(), utf8) { AutoFlush = true });
            var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
            // Unsolicited greeting with id 0, sent before any request is read.
            Emit(new JObject { ["id"] = 0, ["ok"] = true, ["data"] = new JObject { ["type"] = "hello", ["bridge"] = "tef-bridge", ["version"] = "0.1.0" } });

            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines get no reply at all.
                if (line.Length == 0) continue;
                // Starts as null so a line that fails to parse is still answered, with id null.
                JToken id = null;
                try
                {
                    var req = JObject.Parse(line);
                    id = req["id"] ?? JValue.CreateNull();
                    var cmd = (string)req["cmd"] ?? "";
                    // A missing or non-object params becomes an empty object, so handlers read
                    // absent keys as null and fall back to their defaults.
                    var p = req["params"] as JObject ?? new JObject();
                    // Replies bye and leaves the loop, so Run returns 0 without touching the
                    // native side.
                    if (cmd == "sair")
                    {
                        Reply(id, Ok(new JObject { ["type"] = "bye" }));
                        break;
                    }
                    Reply(id, Ok(Dispatch(cmd, p)));
                }
                catch (IOException)
                {
                    // Lets a closed output propagate to Main, which exits with 1; answering would
                    // only fail again.
                    throw; // stdout fechado: encerra
                }
                catch (DllNotFoundException)
                {
                    Reply(id, Err("E1_Tef01.dll não encontrada. Ela precisa estar na MESMA pasta do tef-bridge.exe (junto com Newtonsoft.Json.dll e tef-bridge.exe.config)."));
                }
                catch (BadImageFormatException)
                {
                    Reply(id, Err("Arquitetura errada: o tef-bridge precisa ter a MESMA arquitetura da E1_Tef01.dll instalada (x86 ou x64). Use o tef-bridge.exe da pasta correspondente."));
                }
                catch (Exception e)
                {
                    // Any other failure becomes an ok:false reply and the loop continues; state
                    // changed before the throw stays changed, e.g. responder has already cleared
                    // the pending prompt.
                    Reply(id, Err(e.Message));
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the data object for one command; protocol errors are thrown as
        /// InvalidOperationException and turned into error replies by the caller.
        /// </summary>
        internal static JObject Dispatch(string cmd, JObject p)
        {
            switch (cmd)
            {
                case "ping":
                    return new JObject { ["type"] = "pong" };
                case "status":
                    return new JObject
                    {
                        ["type"] = "status",
                        ["produtoTef"] = Native.GetProdutoTef(),
                        ["clientTcp"] = Native.Str(Native.GetClientTCP()), // Ip;Porta
                        ["operacaoPendente"] = _pending != null,
                        ["iniciado"] = _iniciado,
                        ["versaoDll"] = SaidaNativa.VersaoDll,
                        ["proximoSequencial"] = _nextSequencial,
                    };
                case "init":
                    // An open prompt is answered with retorno 9 before the native side is
                    // reconfigured.
                    AbortarColetaPendenteSeHouver();
                    var ip = (string)p["ip"] ?? "127.0.0.1";
                    var porta = (int?)p["porta"] ?? 60906;
                    Native.Str(Native.SetClientTCP(Native.U8(ip), porta));
                    // PDV data is sent only when estabelecimento is given; the other fields then
                    // fall back to their defaults.
                    if (p["estabelecimento"] != null)
                        Native.Str(Native.ConfigurarDadosPDV(
                            Native.U8((string)p["textoPinpad"] ?? "White PDV"),
                            Native.U8((string)p["versaoAC"] ?? "v0.1.0"),
                            Native.U8((string)p["estabelecimento"]),
                            Native.U8((string)p["loja"] ?? ""),
                            Native.U8((string)p["terminal"] ?? "")));
                    var iniciar = new JObject { ["versaoAC"] = (string)p["versaoAC"] ?? "v0.1.0" };
                    if (p["textoPinpad"] != null) iniciar["textoPinpad"] = (string)p["textoPinpad"];
                    var rIni = Resultado(Native.Str(Native.IniciarOperacaoTEF(U8J(iniciar))));
                    // Set whenever the native answer parses, whatever its retorno; an empty or
                    // non-JSON answer throws first and leaves the flag unchanged.
                    _iniciado = true; // precisa de finalizar antes de nova ativacao
                    var seqIni = IntOrZero((string)rIni["sequencial"]);
                    // Seeds anti-duplication numbering from init, e.g. sequencial "10" makes the
                    // next operation use 11.
                    if (seqIni > 0) _nextSequencial = seqIni + 1;
                    return rIni;
                case "pagamento":
                    RequireIdle();
                    var payP = new JObject { ["valorTotal"] = RequireValor(p) };
                    AplicarSequencial(p, payP);
                    // tipo defaults to 0 and is kept in the PendingOp so every responder step
                    // repeats the same code.
                    var tipoP = (int?)p["tipo"] ?? 0;
                    var pendP = new PendingOp { Kind = "pagamento", CodigoOperacao = tipoP };
                    // The starting call passes true; continuations from responder and the
                    // automatic abort pass false.
                    return Passo(Native.Str(Native.RealizarPagamentoTEF(tipoP, U8J(payP), true)), pendP);
                case "pix":
                    RequireIdle();
                    var payX = new JObject { ["valorTotal"] = RequireValor(p) };
                    AplicarSequencial(p, payX);
                    var pendX = new PendingOp { Kind = "pix" };
                    return Passo(Native.Str(Native.RealizarPixTEF(U8J(payX), true)), pendX);
                case "adm":
                    RequireIdle();
                    // op defaults to 0; only the optional fields actually present are copied into
                    // the payload.
                    var op = (int?)p["op"] ?? 0;
                    var payA = new JObject();
                    if (p["usuario"] != null) payA["admUsuario"] = (string)p["usuario"];
                    if (p["senha"] != null) payA["admSenha"] = (string)p["senha"];
                    if (p["nsuTerminal"] != null) payA["nsuTerminal"] = (string)p["nsuTerminal"];
                    if (p["valorTotal"] != null) payA["valorTotal"] = (string)p["valorTotal"];
                    AplicarSequencial(p, payA);
                    var pendA = new PendingOp { Kind = "adm", CodigoOperacao = op };
                    return Passo(Native.Str(Native.RealizarAdmTEF(op, U8J(payA), true)), pendA);
                case "responder":
                    if (_pending == null) throw new InvalidOperationException("Não há coleta pendente para responder.");
                    var abortar = (bool?)p["abortar"] == true;
                    var timeout = (bool?)p["timeout"] == true;
                    // An explicit retorno wins; otherwise abortar gives "9", timeout gives "8",
                    // and plain answers give "0", e.g. {"abortar":true} sends "9" with no
                    // informacao.
                    var retorno = (string)p["retorno"] ?? (abortar ? "9" : timeout ? "8" : "0");
                    var infoR = (string)p["informacao"];
                    // Validation runs only for answers with retorno "0" and throws before the
                    // prompt is cleared, so a rejected answer leaves it open for another try.
                    if (retorno == "0")
                    {
                        // A prompt with tipoDado needs informacao, though an empty string is
                        // accepted.
                        if (_pending.TipoDado != null && infoR == null)
                            throw new InvalidOperationException("Esta coleta pede um dado ('informacao'). Envie {\"informacao\":\"...\"} (string vazia e valida, ex.: o passo 'ID do terminal' da ativacao) ou aborte com {\"abortar\":true}.");
                        // Options are compared exactly, including case, against the list split
                        // from the prompt.
                        if (_pending.Opcoes != null && infoR != null && !_pending.Opcoes.Contains(infoR))
                            throw new InvalidOperationException("'informacao' deve ser uma das opções: " + string.Join(" | ", _pending.Opcoes));
                    }
                    var reply = new JObject { ["automacao_coleta_sequencial"] = _pending.ColetaSequencial, ["automacao_coleta_retorno"] = retorno };
                    // informacao is forwarded only with retorno "0"; aborts and timeouts send just
                    // sequencial and retorno.
                    if (retorno == "0" && infoR != null) reply["automacao_coleta_informacao"] = infoR;
                    var cand = _pending;
                    // Cleared before the native call, so a throwing call cannot leave a prompt
                    // that the native side already consumed.
                    _pending = null; // a DLL consome a coleta: não pode ficar aberta
                    string rawR;
                    try
                    {
                        switch (cand.Kind)
                        {
                            case "pix":
                                rawR = Native.Str(Native.RealizarPixTEF(U8J(reply), false));
                                break;
                            case "adm":
                                rawR = Native.Str(Native.RealizarAdmTEF(cand.CodigoOperacao, U8J(reply), false));
                                break;
                            default:
                                rawR = Native.Str(Native.RealizarPagamentoTEF(cand.CodigoOperacao, U8J(reply), false));
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Wraps the native failure with recovery advice; the prompt stays
                        // discarded.
                        throw new InvalidOperationException(ex.Message + " (a coleta foi descartada; use 'recuperar' ou 'adm' op 2 para tratar pendências)");
                    }
                    // The same PendingOp is reused so Kind and CodigoOperacao carry into the next
                    // step, while Passo overwrites the prompt fields.
                    return Passo(rawR, cand);
                case "confirmar":
                    // Confirma (ou desfaz) a transação anterior.
                    {
                        var seqC = (int?)p["sequencial"];
                        // An explicit sequencial wins; otherwise the last finished transaction,
                        // and 0 from either source is rejected below.
                        var seqToConfirm = seqC.HasValue ? seqC.Value : _lastTxSequencial;
                        if (seqToConfirm <= 0)
                            throw new InvalidOperationException("Sequencial da transação não informado e nenhuma transação recente conhecida.");
                        // acao defaults to 1 when not given.
                        var acao = (int?)p["acao"] ?? 1;
                        var confr = Resultado(Native.Str(Native.ConfirmarOperacaoTEF(seqToConfirm, acao)));
                        // Reset after any parsed answer, even a negative one, so a second
                        // confirmar without sequencial fails with the message above.
                        _lastTxSequencial = 0;
                        return confr;
                    }
                case "recuperar":
                    // Drops the prompt locally without sending an abort reply, then asks the
                    // native side to recover.
                    _pending = null;
                    return Resultado(Native.Str(Native.RecuperarOperacaoTEF(Native.U8("{}"))));
                case "finalizar":
                    AbortarColetaPendenteSeHouver();
                    // sequencial defaults to 1; _iniciado drops to false only when the native
                    // answer parses.
                    var rFin = Resultado(Native.Str(Native.FinalizarOperacaoTEF((int?)p["sequencial"] ?? 1)));
                    _iniciado = false;
                    return rFin;
                case "coleta-pinpad":
                    // tipo defaults to 2 and confirmar to false; dados below defaults to an empty
                    // string.
                    return Resultado(Native.Str(Native.RealizarColetaPinPad((int?)p["tipo"] ?? 2, (bool?)p["confirmar"] ?? false)));
                case "confirmar-pinpad":
                    return Resultado(Native.Str(Native.ConfirmarCapturaPinPad((int?)p["tipo"] ?? 2, Native.U8((string)p["dados"] ?? ""))));
                default:
                    throw new InvalidOperationException("Comando desconhecido: '" + cmd + "'. Comandos: ping, status, init, pagamento, pix, adm, responder, confirmar, recuperar, finalizar, coleta-pinpad, confirmar-pinpad, sair.");
            }
        }

        private static void RequireIdle()
        {
            if (_pending != null)
                throw new InvalidOperationException("Já existe uma operação em coleta. Continue com 'responder' (ou {\"abortar\":true}); em último caso, 'recuperar' ou 'finalizar' destravam o bridge.");
        }

        /// <summary>
        /// A JSON number is accepted too, since the string cast converts it; only a missing or
        /// blank value is rejected and the format is not checked.
        /// </summary>
        private static string RequireValor(JObject p)
        {
            // O bridge exige o valor cedo, com mensagem clara.
            var v = (string)p["valor"];
            if (string.IsNullOrWhiteSpace(v))
                throw new InvalidOperationException("Parâmetro obrigatório: 'valor' (string numérica).");
            return v;
        }

        // Override explícito sempre vence; senão usa a próxima numeração anti-duplicidade conhecida.
        private static void AplicarSequencial(JObject p, JObject payload)
        {
            // An explicit sequencial is copied as given, even "0"; otherwise the known next number
            // is used, e.g. 42 gives "42".
            if (p["sequencial"] != null) { payload["sequencial"] = (string)p["sequencial"]; return; }
            if (_nextSequencial > 0) payload["sequencial"] = _nextSequencial.ToString();
        }

        private static void AbortarColetaPendenteSeHouver()
        {
            // init ou finalizar com coleta aberta: abortar com retorno 9 antes de usar a DLL.
            if (_pending == null) return;
            // Cleared before the native call, so a failure there cannot leave the old prompt open.
            var cand = _pending;
            _pending = null;
            try
            {
                // The native answer is discarded, so this abort updates neither sequential number
                // nor any result.
                var reply = new JObject { ["automacao_coleta_sequencial"] = cand.ColetaSequencial, ["automacao_coleta_retorno"] = "9" };
                switch (cand.Kind)
                {
                    case "pix": Native.Str(Native.RealizarPixTEF(U8J(reply), false)); break;
                    case "adm": Native.Str(Native.RealizarAdmTEF(cand.CodigoOperacao, U8J(reply), false)); break;
                    default: Native.Str(Native.RealizarPagamentoTEF(cand.CodigoOperacao, U8J(reply), false)); break;
                }
            }
            catch { /* melhor esforço: a operação nova também cuidará do estado */ }
        }

        // Interpreta um passo da API: ou é uma coleta {mensagem, tipoDado, opções} (seta pendência), ou o resultado final da operação.
        private static JObject Passo(string raw, PendingOp cand)
        {
            // The answer counts as final when it has no tef object or when tef carries retorno or
            // resultadoTransacao; anything else is read as a collection step.
            var parsed = ParseRaw(raw);
            var tef = parsed["tef"] as JObject;
            if (tef == null || tef.Property("retorno") != null || tef.Property("resultadoTransacao") != null)
                return ResultadoFinalDeTransacao(parsed);

            var retorno = (string)tef["automacao_coleta_retorno"];
            // A non-zero collection return code ends the operation: it is reported as a result
            // with coletaRetorno, and ResultadoFinalDeTransacao clears the pending prompt.
            if (!string.IsNullOrEmpty(retorno) && retorno != "0")
            {
                // erro na coleta (ex.: 1010) que ainda veio como JSON: devolve como resultado negativo
                var r = ResultadoFinalDeTransacao(parsed);
                r["coletaRetorno"] = retorno;
                return r;
            }

            cand.ColetaSequencial = (string)tef["automacao_coleta_sequencial"];
            cand.TipoDado = (string)tef["automacao_coleta_tipo"];
            var opcoes = (string)tef["automacao_coleta_opcao"];
            // Options split on ';' with empty entries dropped, e.g. "Sim;Não;" gives
            // ["Sim","Não"]; an empty value means free input or a plain confirmation.
            cand.Opcoes = string.IsNullOrEmpty(opcoes) ? null : opcoes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // From here responder is the only way forward; pagamento, pix and adm are refused
            // until the prompt closes.
            _pending = cand;
            var outCol = new JObject
            {
                ["type"] = "coleta",
                ["mensagem"] = (string)tef["mensagemResultado"],
                ["palavraChave"] = (string)tef["automacao_coleta_palavra_chave"],
                ["tipoDado"] = cand.TipoDado, // null = sem campo de digitação: sim/não ou confirmação
                ["mascara"] = (string)tef["automacao_coleta_mascara"],
                ["timeout"] = (string)tef["automacao_coleta_timeout"],
                // Pix: QRCODE;EMV;DadosBase64 na mensagem de resultado
                ["pixQrHex"] = PixParte(tef["mensagemResultado"], 1),
                ["pixInfoBase64"] = PixParte(tef["mensagemResultado"], 2),
                ["bruto"] = tef,
            };
            if (cand.Opcoes != null) outCol["opcoes"] = new JArray(cand.Opcoes);
            return outCol;
        }

        private static JObject ResultadoFinalDeTransacao(JObject parsed)
        {
            // Any final answer closes the prompt, including the negative collection case from
            // Passo.
            _pending = null;
            var o = MontarResultado(parsed);
            // A numeracao anti-duplicidade avanca quando a transacao conclui com sequencial.
            var seq = IntOrZero((string)o["sequencial"]);
            // Numbers advance only for a positive numeric sequencial, e.g. "57" stores 57 for
            // confirmar and 58 for the next operation.
            if (seq > 0)
            {
                _lastTxSequencial = seq;
                _nextSequencial = seq + 1;                           // proxima numeracao anti-duplicidade
            }
            return o;
        }

        private static JObject Resultado(string raw) => MontarResultado(ParseRaw(raw));

        private static JObject MontarResultado(JObject parsed)
        {
            // A missing tef object becomes empty, so every derived field below comes out null.
            var tef = parsed["tef"] as JObject ?? new JObject();
            var retorno = (string)tef["retorno"];
            var result = (string)tef["resultadoTransacao"];
            var codigo = parsed["codigo"];
            // True only when codigo is the integer 0 and retorno, or resultadoTransacao when
            // retorno is absent, equals "0"; e.g. codigo 0 with retorno null and
            // resultadoTransacao "0" gives true, while codigo as the string "0" gives false.
            var precisaConfirmar = codigo?.Type == JTokenType.Integer && (int)codigo == 0 && (retorno ?? result) == "0";
            return new JObject
            {
                ["type"] = "resultado",
                ["codigo"] = codigo,
                ["mensagem"] = parsed["mensagem"],
                ["retorno"] = retorno,
                ["resultadoTransacao"] = result,
                ["precisaConfirmar"] = precisaConfirmar,
                ["sequencial"] = (string)tef["sequencial"],
                ["autorizacao"] = new JObject
                {
                    ["nsuTerminal"] = tef["nsuTerminal"],
                    ["nsuTransacao"] = tef["nsuTransacao"],
                    ["codigoAutorizacao"] = tef["codigoAutorizacao"],
                    ["bandeira"] = tef["nomeBandeira"],
                    ["cnpjCredenciadora"] = tef["cnpjCredenciadora"],
                    ["tipoCartao"] = tef["tipoCartao"],
                    ["formaPagamento"] = tef["formaPagamento"],
                    ["parcelas"] = tef["numeroParcelas"],
                    ["valor"] = tef["valorTotal"],
                    ["panMascarado"] = tef["panMascarado"],
                },
                ["comprovanteLoja"] = tef["comprovanteDiferenciadoLoja"],
                ["comprovanteCliente"] = tef["comprovanteDiferenciadoPortador"],
                ["mensagemResultado"] = tef["mensagemResultado"],
                ["pixQrHex"] = PixParte(tef["mensagemResultado"], 1),
                ["pixInfoBase64"] = PixParte(tef["mensagemResultado"], 2),
                ["bruto"] = tef,
            };
        }

        /// <summary>
        /// Returns one ';' field of a message starting with "QRCODE;" in any case, else null, e.g.
        /// "QRCODE;abc;xyz" gives "abc" for 1 and "xyz" for 2; "QRCODE;abc" gives null for 2, and
        /// empty fields come back as "".
        /// </summary>
        private static JToken PixParte(JToken mensagem, int indice)
        {
            var s = (string)mensagem;
            if (string.IsNullOrEmpty(s) || !s.StartsWith("QRCODE;", StringComparison.OrdinalIgnoreCase)) return JValue.CreateNull();
            var partes = s.Split(new[] { ';' });
            if (indice >= partes.Length) return JValue.CreateNull();
            return new JValue(partes[indice]);
        }

        private static JObject ParseRaw(string raw)
        {
            // An empty or whitespace answer is reported as a connection problem rather than a
            // parse error.
            if (string.IsNullOrWhiteSpace(raw))
                throw new InvalidOperationException("A DLL retornou resposta vazia (o Cliente TEF da Elgin está rodando? porta 60906 acessível?).");
            try { return JObject.Parse(raw); }
            catch { throw new InvalidOperationException("Resposta não-JSON da DLL: " + raw); }
        }

        /// <summary>
        /// Compact formatting keeps the payload on one line before Native.U8 converts it to bytes.
        /// </summary>
        private static byte[] U8J(JObject o) => Native.U8(o.ToString(Newtonsoft.Json.Formatting.None));
        /// <summary>
        /// Null or non-numeric text yields 0, which every caller treats as no sequencial.
        /// </summary>
        private static int IntOrZero(string s) => int.TryParse(s, out var n) ? n : 0;

        private static JObject Ok(JObject data) => new JObject { ["ok"] = true, ["data"] = data };
        private static JObject Err(string msg) => new JObject { ["ok"] = false, ["error"] = msg };

        private static void Reply(JToken id, JObject body)
        {
            // A null id is written as JSON null, so every reply carries an id key.
            body["id"] = id ?? JValue.CreateNull();
            Emit(body);
        }

        /// <summary>
        /// Compact formatting guarantees one JSON object per output line, which the reader relies
        /// on to split replies.
        /// </summary>
        private static void Emit(JObject obj) => Console.WriteLine(obj.ToString(Newtonsoft.Json.Formatting.None));
    }

    // As DLLs nativas escrevem avisos no stdout do processo. O protocolo JSON
    // vive em STDIN/STDOUT, então o stdout precisa ser sequestrado ANTES da primeira
    // chamada à DLL (do contrário o JSON intercala com o texto da DLL).
    // O stdout ORIGINAL é preservado numa cópia de handle (CanalJson) — é por ele que o JSON sai;
    // o stdout do processo é redirecionado para um pipe cujo fim de leitura é drenado por uma
    // thread, de onde sai a versão da DLL para o status.
    internal static class SaidaNativa
    {
        /// <summary>
        /// Win32 selector for the standard output handle.
        /// </summary>
        private const int STD_OUTPUT_HANDLE = -11;
        /// <summary>
        /// With this option DuplicateHandle ignores the requested access and copies the source
        /// handle's access.
        /// </summary>
        private const uint DUPLICATE_SAME_ACCESS = 0x00000002;
        private static Stream _canalJson;
        /// <summary>
        /// Set before any work, so a failed attempt is not retried and later calls return at once.
        /// </summary>
        private static bool _sequestrado;

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetStdHandle(int nStdHandle, IntPtr hHandle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out IntPtr hReadPipe, out IntPtr hWritePipe, IntPtr lpPipeAttributes, uint nSize);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DuplicateHandle(IntPtr hSourceProcessHandle, IntPtr hSourceHandle, IntPtr hTargetProcessHandle, out IntPtr lpTargetHandle, uint dwDesiredAccess, bool bInheritHandle, uint dwOptions);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        internal static string VersaoDll { get; private set; }

        internal static void Sequestrar()
        {
            if (_sequestrado) return;
            _sequestrado = true;
            try
            {
                // The duplicate made from this handle becomes the JSON channel, while the
                // process-wide stdout slot is then given the pipe's write end.
                var original = GetStdHandle(STD_OUTPUT_HANDLE);
                // On any failure the console's standard output stream is used instead.
                if (!DuplicateHandle(GetCurrentProcess(), original, GetCurrentProcess(), out var canal, 0, false, DUPLICATE_SAME_ACCESS))
                { _canalJson = Console.OpenStandardOutput(); return; }
                if (!CreatePipe(out var leitura, out var escrita, IntPtr.Zero, 0))
                { _canalJson = Console.OpenStandardOutput(); return; }
                // From here native writes to stdout go into the pipe instead of reaching the JSON
                // reader.
                SetStdHandle(STD_OUTPUT_HANDLE, escrita);
                // The stream owns the duplicated handle and closes it when disposed.
                _canalJson = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(canal, true), FileAccess.Write);
                DrenarEmSegundoPlano(leitura);
            }
            catch { _canalJson = Console.OpenStandardOutput(); }
        }

        /// <summary>
        /// Falls back to the console stream if Sequestrar never ran or failed before assigning a
        /// channel.
        /// </summary>
        internal static Stream CanalJson() => _canalJson ?? Console.OpenStandardOutput();

        private static void DrenarEmSegundoPlano(IntPtr leitura)
        {
            // Reads and discards every line so the pipe keeps draining and writers into it are not
            // stalled; a background thread does not keep the process alive.
            new System.Threading.Thread(() =>
            {
                try
                {
                    using (var fs = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(leitura, true), FileAccess.Read))
                    using (var r = new StreamReader(fs))
                    {
                        string l;
                        while ((l = r.ReadLine()) != null)
                            if (VersaoDll == null && l.IndexOf("Vers", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Captures the first three-part number on the line, e.g. "Versao
                                // 1.2.3" gives "1.2.3".
                                var m = Regex.Match(l, @"([0-9]+\.[0-9]+\.[0-9]+)");
                                if (m.Success) VersaoDll = m.Groups[1].Value;
                            }
                    }
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }
    }
}
