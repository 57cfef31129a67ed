using System.Diagnostics;
using System.Text.Json.Nodes;

namespace TefBridge.Testes;

// Inicia o tef-bridge.exe já compilado (dotnet build src) sob o mono, em modo --json,
// e conversa com ele por linhas JSON, como faz o front-end do PDV.
internal sealed class Ponte : IDisposable
{
    private static readonly TimeSpan Espera = TimeSpan.FromSeconds(20);
    private readonly Process _proc;
    private int _id = 100;

    public static string PastaSaida()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "tef-bridge.csproj"))) dir = dir.Parent;
        if (dir == null) throw new InvalidOperationException("Pasta do projeto não encontrada.");
        return Path.Combine(dir.FullName, "src", "bin", "Debug", "net48");
    }

    public Ponte(string pasta = null, IDictionary<string, string> ambiente = null, string args = "--json")
    {
        var psi = new ProcessStartInfo("mono", Path.Combine(pasta ?? PastaSaida(), "tef-bridge.exe") + " " + args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        foreach (var kv in ambiente ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        _proc = Process.Start(psi);
    }

    public JsonNode Hello() => JsonNode.Parse(Linha());

    public string Linha()
    {
        var t = _proc.StandardOutput.ReadLineAsync();
        if (!t.Wait(Espera)) throw new TimeoutException("O tef-bridge não respondeu a tempo.");
        return t.Result ?? throw new EndOfStreamException("O tef-bridge fechou a saída.");
    }

    public void Escreve(string linha) { _proc.StandardInput.WriteLine(linha); _proc.StandardInput.Flush(); }

    // Envia um comando e devolve a resposta inteira {ok, data|error, id}.
    public JsonNode Envia(string cmd, object parametros = null)
    {
        var req = new JsonObject { ["id"] = ++_id, ["cmd"] = cmd };
        if (parametros != null) req["params"] = System.Text.Json.JsonSerializer.SerializeToNode(parametros);
        Escreve(req.ToJsonString());
        var resp = JsonNode.Parse(Linha());
        Assert.Equal(_id, (int)resp["id"]);
        return resp;
    }

    // Envia e exige ok:true; devolve o "data".
    public JsonNode Data(string cmd, object parametros = null)
    {
        var resp = Envia(cmd, parametros);
        Assert.True((bool)resp["ok"], resp.ToJsonString());
        return resp["data"];
    }

    // Lê o hello e abre a sessão TEF.
    public JsonNode Inicia()
    {
        Hello();
        return Data("init", new { ip = "127.0.0.1", porta = 60906, estabelecimento = "Mercado Teste", loja = "07", terminal = "PDV07" });
    }

    // Responde cada passo da coleta com as informações dadas ({} quando null), até o resultado.
    public JsonNode Responde(params string[] informacoes)
    {
        JsonNode r = null;
        foreach (var info in informacoes)
            r = Data("responder", info == null ? new { } : new { informacao = info });
        return r;
    }

    public string TudoAteSair()
    {
        var t = _proc.StandardOutput.ReadToEndAsync();
        if (!t.Wait(Espera)) throw new TimeoutException("O tef-bridge não terminou a saída.");
        return t.Result;
    }

    public int Sai()
    {
        _proc.StandardInput.Close();
        if (!_proc.WaitForExit((int)Espera.TotalMilliseconds)) throw new TimeoutException("O tef-bridge não terminou.");
        return _proc.ExitCode;
    }

    public void Dispose()
    {
        try { if (!_proc.HasExited) _proc.Kill(); } catch { }
        _proc.Dispose();
    }
}
