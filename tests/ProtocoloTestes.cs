/*
 * Checks the line protocol: hello with id 0, ping, an error naming an unknown command, an error
 * with no id for an unparsable line, and "sair" ending with exit code 0. It also checks that
 * status reports the missing TEF library when the executable runs from a folder without it.
 */
namespace TefBridge.Testes;

public class ProtocoloTestes
{
    [Fact]
    public void HelloPingErrosESair()
    {
        using var p = new Ponte();
        var hello = p.Hello();
        Assert.Equal(0, (int)hello["id"]);
        Assert.Equal("hello", (string)hello["data"]["type"]);

        Assert.Equal("pong", (string)p.Data("ping")["type"]);

        var desconhecido = p.Envia("voar");
        Assert.False((bool)desconhecido["ok"]);
        Assert.Contains("'voar'", (string)desconhecido["error"]);

        // Written raw rather than through Envia, which would assert that the reply id matches a
        // sent one.
        p.Escreve("isto não é json");
        var ruim = System.Text.Json.Nodes.JsonNode.Parse(p.Linha());
        Assert.False((bool)ruim["ok"]);
        Assert.Null(ruim["id"]);

        Assert.Equal("bye", (string)p.Data("sair")["type"]);
        Assert.Equal(0, p.Sai());
    }

    [Fact]
    public void SemABibliotecaOStatusDizQueElaNaoFoiEncontrada()
    {
        // Only the executable and Newtonsoft.Json are copied, so E1_Tef01.dll is absent; the using
        // ends inside try, killing the process before finally deletes the folder.
        var pasta = Directory.CreateTempSubdirectory("tef-bridge-").FullName;
        try
        {
            foreach (var f in new[] { "tef-bridge.exe", "Newtonsoft.Json.dll" })
                File.Copy(Path.Combine(Ponte.PastaSaida(), f), Path.Combine(pasta, f));
            using var p = new Ponte(pasta);
            p.Hello();
            var r = p.Envia("status");
            Assert.False((bool)r["ok"]);
            Assert.StartsWith("E1_Tef01.dll não encontrada", (string)r["error"]);
        }
        finally { Directory.Delete(pasta, true); }
    }
}
