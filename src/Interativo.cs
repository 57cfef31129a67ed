/*
 * Runs a console menu for trying out the TEF commands by hand: it asks for connection data, sends
 * "init" through Program.Dispatch, then loops on a menu where each option becomes one dispatched
 * command. Sales, PIX and admin replies go through Coleta, which keeps answering "coleta" steps
 * with "responder" until some other reply arrives. Mostra then prints that final reply and, when
 * it asks for it, sends "confirmar". Native holds the StdCall imports of the TEF library, with
 * helpers that pass NUL-terminated UTF-8 strings in and read them back out.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace TefBridge
{
    // ---------------------------------------------------------------
    // Modo interativo — pra TESTAR a integração com o E1_Tef01.dll
    // pelo console, com menus.
    // ---------------------------------------------------------------
    internal static class Interativo
    {
        public static int Run()
        {
            // Setting the output encoding can throw on some consoles; the failure is ignored so
            // the menu still runs with the default encoding.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }

            Titulo("TEF-BRIDGE — TESTE ELGIN TEF HUB");
            Console.WriteLine("Pré-requisitos: Cliente TEF instalado e ATIVADO (ícone na bandeja) + pinpad no USB.");
            Console.WriteLine();

            // ENTER keeps the bracketed default, so three blank lines accept "Elgin", "01" and
            // "T0001"; VendaPeloMenu relies on this.
            string estab = Pergunta("Código do estabelecimento", "Elgin");
            string loja = Pergunta("Loja", "01");
            string term = Pergunta("Terminal (o que a Elgin mandou)", "T0001");

            JObject init;
            // Executa catches any exception from the init dispatch; on failure init is null and
            // Run returns 1 only after the user presses ENTER.
            if (!Executa("Conectando ao Cliente TEF...", () => Program.Dispatch("init", new JObject
            {
                ["estabelecimento"] = estab,
                ["loja"] = loja,
                ["terminal"] = term,
                ["textoPinpad"] = "White PDV",
                ["versaoAC"] = "v0.1.0",
            }), out init))
            {
                Console.WriteLine();
                Console.WriteLine("Não deu para conectar. Confira o ícone da Elgin na bandeja e tente de novo.");
                Espera();
                return 1;
            }
            // A reply without "mensagem" casts to null and prints "ok" instead.
            Console.WriteLine("Conectado: " + ((string)init["mensagem"] ?? "ok"));

            // The loop only ends through option 0; every other choice, valid or not, comes back to
            // the menu.
            for (; ; )
            {
                Console.WriteLine();
                Titulo("MENU");
                Console.WriteLine("  1 - Venda CRÉDITO      4 - Cancelamento/estorno");
                Console.WriteLine("  2 - Venda DÉBITO       5 - Transações pendentes");
                Console.WriteLine("  3 - PIX                6 - Reimpressão");
                Console.WriteLine("  7 - Recuperar operação 9 - Status");
                Console.WriteLine("  0 - Sair");
                Console.Write("Escolha: ");
                string op = (Console.ReadLine() ?? "").Trim();

                // An exception from any option is printed and the menu continues, so one failed
                // operation does not end the TEF session.
                try
                {
                    switch (op)
                    {
                        // Credit and debit share Venda and differ only in the "tipo" sent, 1 or 2.
                        case "1": Venda(1); break;
                        case "2": Venda(2); break;
                        case "3": Pix(); break;
                        case "4": Adm(1); break;
                        case "5": Adm(2); break;
                        case "6": Adm(3); break;
                        // A recovered operation goes straight to Mostra, not through Coleta, so it
                        // can be shown and confirmed but no collection step is answered here.
                        case "7": Mostra(Program.Dispatch("recuperar", new JObject())); break;
                        case "9": Console.WriteLine(Program.Dispatch("status", new JObject()).ToString()); break;
                        case "0":
                            // A failing "finalizar" is only printed; the goodbye and exit code 0
                            // follow either way.
                            Executa("Encerrando sessão TEF...", () => Program.Dispatch("finalizar", new JObject()), out _);
                            Console.WriteLine("Até mais!");
                            return 0;
                        default: Console.WriteLine("Opção inválida."); break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine("*** ERRO: " + e.Message);
                }
            }
        }

        private static void Venda(int tipo)
        {
            // The amount stays a string of cents and is sent unchanged; Reais only formats it so
            // the operator can compare it with the pinpad display.
            string valor = Pergunta("Valor em CENTAVOS (1000 = R$ 10,00)", "1000");
            Console.WriteLine(">>> OLHA O VISOR DO PINPAD: deve mostrar R$ " + Reais(valor) + ". Se mostrar outro valor, ABORTE (digite A) e anote!");
            Coleta(Program.Dispatch("pagamento", new JObject { ["tipo"] = tipo, ["valor"] = valor }));
        }

        private static void Pix()
        {
            string valor = Pergunta("Valor em CENTAVOS (1000 = R$ 10,00)", "1000");
            Coleta(Program.Dispatch("pix", new JObject { ["valor"] = valor }));
        }

        private static void Adm(int op)
        {
            JObject req = new JObject { ["op"] = op };
            // With ENTER only "op" is sent and the credentials must be asked during collection;
            // with a user typed, "usuario" and "senha" are added up front.
            string usuario = Pergunta("Usuário admin (ENTER = pedir na coleta)", "");
            if (usuario != "")
            {
                req["usuario"] = usuario;
                req["senha"] = Pergunta("Senha admin", "");
            }
            Coleta(Program.Dispatch("adm", req));
        }

        private static void Coleta(JObject data)
        {
            // Each pass builds exactly one answer (abort, a chosen option, typed data or an empty
            // acknowledgement), sends it as "responder" and loops on the reply; a reply with no
            // "type" also ends the loop.
            while ((string)data["type"] == "coleta")
            {
                Console.WriteLine();
                string msg = (string)data["mensagem"] ?? "(sem mensagem)";
                Console.WriteLine("TEF: " + msg);

                JObject resp = new JObject();
                // A non-empty option list takes precedence over "tipoDado".
                JArray opcoes = data["opcoes"] as JArray;

                if (opcoes != null && opcoes.Count > 0)
                {
                    for (int i = 0; i < opcoes.Count; i++)
                        Console.WriteLine("  " + (i + 1) + " - " + opcoes[i]);
                    Console.Write("Escolha (ou A pra abortar): ");
                    string r = (Console.ReadLine() ?? "").Trim();
                    if (Abortou(r)) resp["abortar"] = true;
                    else
                    {
                        int n;
                        // The user types a 1-based index but the option text is what gets sent,
                        // e.g. with ["A VISTA","PARCELADO"] typing 2 sends "PARCELADO"; anything
                        // out of range aborts instead of asking again.
                        if (int.TryParse(r, out n) && n >= 1 && n <= opcoes.Count) resp["informacao"] = (string)opcoes[n - 1];
                        else { Console.WriteLine("Opção inválida — abortando."); resp["abortar"] = true; }
                    }
                }
                else if (data["tipoDado"] != null && data["tipoDado"].Type != JTokenType.Null)
                {
                    // Typed data is trimmed but not validated here, and an entry of "a" or
                    // "abortar" is always taken as abort, so those words cannot be sent as data.
                    Console.Write("Digite o dado pedido (ou A pra abortar): ");
                    string r = Console.ReadLine() ?? "";
                    if (Abortou(r)) resp["abortar"] = true;
                    else resp["informacao"] = r.Trim();
                }
                else
                {
                    // With neither options nor a data type, ENTER sends an empty object, which
                    // simply acknowledges the message, such as the card step.
                    Console.Write("[ENTER] continua | A aborta: ");
                    string r = Console.ReadLine() ?? "";
                    if (Abortou(r)) resp["abortar"] = true;
                }
                data = Program.Dispatch("responder", resp);
            }
            Mostra(data);
        }

        private static void Mostra(JObject data)
        {
            Console.WriteLine();
            Titulo("RESULTADO");
            Console.WriteLine("retorno   : " + data["retorno"] + "   (0=aprovada, falta confirmar | 1=concluída | outros=erro/negada)");
            // Falls back to "mensagemResultado" only when the "mensagem" key is absent altogether.
            Console.WriteLine("mensagem  : " + (data["mensagem"] ?? data["mensagemResultado"]));
            Console.WriteLine("sequencial: " + data["sequencial"]);

            // Only non-null authorization fields are listed, with keys padded to 18 characters so
            // the values line up.
            JObject aut = data["autorizacao"] as JObject;
            if (aut != null && aut.HasValues)
            {
                Console.WriteLine("--- autorização (dados que vão pra NFC-e) ---");
                foreach (var p in aut)
                    if (p.Value != null && p.Value.Type != JTokenType.Null)
                        Console.WriteLine("  " + p.Key.PadRight(18) + ": " + p.Value);
            }

            ImprimeVia("VIA DA LOJA", (string)data["comprovanteLoja"]);
            ImprimeVia("VIA DO CLIENTE", (string)data["comprovanteCliente"]);

            // A missing or null "precisaConfirmar" counts as false, so no confirmation is asked.
            if ((bool?)data["precisaConfirmar"] == true)
            {
                Console.Write("Transação PENDENTE. Confirmar agora? (S = confirma / n = DESFAZ): ");
                string r = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
                // An empty answer confirms; anything other than "", "s" or "sim" (such as "n")
                // sends acao 0, which undoes the transaction.
                int acao = (r == "" || r == "s" || r == "sim") ? 1 : 0;
                JObject conf = Program.Dispatch("confirmar", new JObject { ["acao"] = acao });
                Console.WriteLine((acao == 1 ? "CONFIRMADA: " : "DESFEITA: ") + conf["mensagem"]);
            }
        }

        private static void ImprimeVia(string titulo, string via)
        {
            if (string.IsNullOrWhiteSpace(via)) return;
            Console.WriteLine();
            Console.WriteLine("========== " + titulo + " ==========");
            // CRLF is replaced before lone CR so a Windows line break becomes one newline, not
            // two.
            Console.WriteLine(via.Replace("\r\n", "\n").Replace('\r', '\n'));
            Console.WriteLine("=====================================");
        }

        private static bool Abortou(string r)
        {
            // Trimmed and case-insensitive, so "A" and " Abortar " both count.
            r = (r ?? "").Trim().ToLowerInvariant();
            return r == "a" || r == "abortar";
        }

        /// <summary>
        /// Turns an exception into a printed message, a null result and false, after first printing
        /// the action label.
        /// </summary>
        private static bool Executa(string acao, Func<JObject> fn, out JObject res)
        {
            Console.WriteLine(acao);
            try { res = fn(); return true; }
            catch (Exception e) { Console.WriteLine("*** ERRO: " + e.Message); res = null; return false; }
        }

        private static string Pergunta(string label, string padrao)
        {
            Console.Write(label + (padrao != "" ? " [" + padrao + "]" : "") + ": ");
            string r = (Console.ReadLine() ?? "").Trim();
            return r == "" ? padrao : r;
        }

        private static string Reais(string centavos)
        {
            long c;
            if (!long.TryParse(centavos, out c)) return centavos;
            // Divides as decimal and formats with two places in the current culture, e.g. "12345"
            // gives 123,45 under Brazilian settings; text that is not a whole number comes back
            // unchanged.
            return (c / 100m).ToString("N2");
        }

        private static void Titulo(string t) { Console.WriteLine("==== " + t + " ===="); }
        private static void Espera() { Console.Write("Aperte ENTER para fechar..."); Console.ReadLine(); }
    }

    // Assinaturas LITERAIS da E1_Tef01.dll (StdCall).
    internal static class Native
    {
        /// <summary>
        /// Library name and StdCall convention shared by every import below.
        /// </summary>
        const string DLL = "E1_Tef01.dll";
        const CallingConvention CC = CallingConvention.StdCall;

        /// <summary>
        /// Apart from this int, each import returns a pointer to a NUL-terminated string meant to
        /// be read with Str.
        /// </summary>
        [DllImport(DLL, CallingConvention = CC)] public static extern int GetProdutoTef();
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr GetClientTCP();
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr SetClientTCP(byte[] ip, int porta);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr ConfigurarDadosPDV(byte[] textoPinpad, byte[] versaoAC, byte[] nomeEstabelecimento, byte[] loja, byte[] identificadorPontoCaptura);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr IniciarOperacaoTEF(byte[] dadosCaptura);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr RecuperarOperacaoTEF(byte[] dadosCaptura);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr RealizarPagamentoTEF(int codigoOperacao, byte[] dadosCaptura, [MarshalAs(UnmanagedType.I1)] bool novaTransacao);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr RealizarPixTEF(byte[] dadosCaptura, [MarshalAs(UnmanagedType.I1)] bool novaTransacao);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr RealizarAdmTEF(int codigoOperacao, byte[] dadosCaptura, [MarshalAs(UnmanagedType.I1)] bool novaTransacao);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr ConfirmarOperacaoTEF(int id, int acao);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr FinalizarOperacaoTEF(int id);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr RealizarColetaPinPad(int tipoColeta, [MarshalAs(UnmanagedType.I1)] bool confirmar);
        [DllImport(DLL, CallingConvention = CC)] public static extern IntPtr ConfirmarCapturaPinPad(int tipoCaptura, byte[] dadosCaptura);

        /// <summary>
        /// Appends the terminator before encoding, so the native side receives a NUL-terminated
        /// UTF-8 buffer.
        /// </summary>
        public static byte[] U8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }

        public static string Str(IntPtr p)
        {
            // A null pointer gives null and a pointer to an immediate zero byte gives "", so
            // callers can tell the two apart; otherwise the bytes up to the first zero are copied
            // and decoded as UTF-8.
            if (p == IntPtr.Zero) return null;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            if (len == 0) return "";
            byte[] buf = new byte[len];
            Marshal.Copy(p, buf, 0, len);
            return Encoding.UTF8.GetString(buf);
        }
    }

    /// <summary>
    /// Plain holder of public fields with no logic; each field stays null or zero until assigned.
    /// </summary>
    internal sealed class PendingOp
    {
        public string Kind;
        public int CodigoOperacao;
        public string ColetaSequencial;
        public string TipoDado;
        public string[] Opcoes;
    }
}
