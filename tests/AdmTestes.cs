/*
 * Drives the bridge process through Ponte to test admin operations: cancelling a confirmed sale
 * step by step and then again with every parameter given up front, listing pending transactions
 * and reprinting receipts, and pinpad capture fed by an environment variable.
 */
namespace TefBridge.Testes;

public class AdmTestes
{
    [Fact]
    public void CancelamentoDeVendaConfirmada()
    {
        using var p = new Ponte();
        p.Inicia();
        p.Data("pagamento", new { tipo = 2, valor = "3000" });
        // A single null answers the card step with an empty "responder"; the terminal NSU of the
        // approved sale is kept for the cancellation.
        var nsu = (string)p.Responde(new string[] { null })["autorizacao"]["nsuTerminal"];
        p.Data("confirmar");

        // Without credentials the cancellation asks in turn for user (tipoDado "A"), a masked
        // password, then NSU and value.
        var usuario = p.Data("adm", new { op = 1 });
        Assert.Equal("A", (string)usuario["tipoDado"]);
        var senha = p.Responde("gerente");
        Assert.NotNull((string)senha["tipoDado"]);
        Assert.NotNull((string)senha["mascara"]);
        var r = p.Responde("4321", nsu, "3000");
        Assert.True((bool)r["precisaConfirmar"]);
        Assert.StartsWith("CANCELAMENTO", (string)r["comprovanteLoja"]);
        Assert.Equal("1", (string)p.Data("confirmar")["retorno"]);

        // Repeating the same cancellation with everything supplied yields a result at once, whose
        // retorno is outside 0 and 1, the error or refusal codes in Mostra's legend.
        var segundo = p.Data("adm", new { op = 1, usuario = "gerente", senha = "4321", nsuTerminal = nsu, valorTotal = "3000" });
        Assert.Equal("resultado", (string)segundo["type"]);
        Assert.DoesNotContain((string)segundo["retorno"], new[] { "0", "1" });
    }

    [Fact]
    public void PendentesEReimpressao()
    {
        using var p = new Ponte();
        p.Inicia();
        p.Data("pix", new { valor = "1990" });
        var venda = p.Responde(new string[] { null });

        // The PIX sale is left unconfirmed, so the pending list must mention its sequential, and
        // the reprint must return its exact receipts.
        var pendentes = p.Data("adm", new { op = 2, usuario = "gerente", senha = "4321" });
        Assert.Contains("SEQUENCIAL " + (string)venda["sequencial"], (string)pendentes["mensagem"]);

        var via = p.Data("adm", new { op = 3, usuario = "gerente", senha = "4321" });
        Assert.Equal((string)venda["comprovanteLoja"], (string)via["comprovanteLoja"]);
        Assert.Equal((string)venda["comprovanteCliente"], (string)via["comprovanteCliente"]);
    }

    [Fact]
    public void Pinpad()
    {
        // PINPAD_ENTRADA supplies what the capture returns; only the hello is read, with no TEF
        // session opened.
        using var p = new Ponte(ambiente: new Dictionary<string, string> { ["PINPAD_ENTRADA"] = "11987654321" });
        p.Hello();
        var coleta = p.Data("coleta-pinpad", new { tipo = 4, confirmar = true });
        Assert.Equal(0, (int)coleta["codigo"]);
        Assert.Equal("11987654321", (string)coleta["mensagemResultado"]);

        var confirmada = p.Data("confirmar-pinpad", new { dados = "52998224725" });
        Assert.Equal(0, (int)confirmada["codigo"]);
        Assert.Equal("52998224725", (string)confirmada["mensagemResultado"]);

        // Confirming a pinpad capture without "dados" must fail with a nonzero code.
        Assert.NotEqual(0, (int)p.Data("confirmar-pinpad")["codigo"]);
    }
}
