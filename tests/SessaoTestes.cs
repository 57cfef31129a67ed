/*
 * Checks a session lifecycle: init answers code 0 and status reflects the address, the started
 * flag, product 1 and no pending operation; after "finalizar", status is no longer started and a
 * sale fails.
 */
namespace TefBridge.Testes;

public class SessaoTestes
{
    [Fact]
    public void InitStatusEFinalizar()
    {
        using var p = new Ponte();
        p.Hello();
        var init = p.Data("init", new { ip = "127.0.0.1", porta = 47123, estabelecimento = "Padaria Sol", loja = "03", terminal = "CX03" });
        Assert.Equal(0, (int)init["codigo"]);

        var status = p.Data("status");
        Assert.Equal("127.0.0.1;47123", (string)status["clientTcp"]);
        Assert.True((bool)status["iniciado"]);
        Assert.Equal(1, (int)status["produtoTef"]);
        Assert.False((bool)status["operacaoPendente"]);

        Assert.Equal(0, (int)p.Data("finalizar")["codigo"]);
        Assert.False((bool)p.Data("status")["iniciado"]);

        // The command still succeeds at protocol level (Data asserts ok) while the TEF result
        // carries a nonzero code and the not-started message.
        var venda = p.Data("pagamento", new { tipo = 2, valor = "1500" });
        Assert.Equal("resultado", (string)venda["type"]);
        Assert.NotEqual(0, (int)venda["codigo"]);
        Assert.Equal("OPERACAO TEF NAO INICIADA", (string)venda["mensagem"]);
    }
}
