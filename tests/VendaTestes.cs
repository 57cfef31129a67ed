/*
 * Covers sales through the bridge: installment credit confirmed, the rules the collection steps
 * enforce, a debit that is undone, PIX with QR data, recovering a sale awaiting confirmation, and
 * a full sale typed into the interactive menu.
 */
using System.Text;

namespace TefBridge.Testes;

public class VendaTestes
{
    [Fact]
    public void CreditoParceladoConfirmado()
    {
        using var p = new Ponte();
        p.Inicia();
        var forma = p.Data("pagamento", new { tipo = 1, valor = "12345" });
        Assert.Equal("coleta", (string)forma["type"]);
        // Options are compared in order, so the offered order is part of the contract.
        Assert.Equal(new[] { "A VISTA", "PARCELADO" }, forma["opcoes"].AsArray().Select(o => (string)o));
        // Choosing PARCELADO leads to a typed-data step, answered with "3" installments.
        Assert.NotNull((string)p.Responde("PARCELADO")["tipoDado"]);
        var cartao = p.Responde("3");
        Assert.Equal("coleta", (string)cartao["type"]);

        var r = p.Responde(new string[] { null });
        Assert.True((bool)r["precisaConfirmar"]);
        Assert.Equal("3", (string)r["autorizacao"]["parcelas"]);
        Assert.Equal("12345", (string)r["autorizacao"]["valor"]);
        Assert.Contains("R$ 123,45", (string)r["comprovanteLoja"]);
        Assert.Contains("R$ 123,45", (string)r["comprovanteCliente"]);
        var seq = int.Parse((string)r["sequencial"]);

        var conf = p.Data("confirmar");
        Assert.Equal("1", (string)conf["retorno"]);
        Assert.Equal("TRANSACAO CONFIRMADA", (string)conf["mensagem"]);
        // Confirming advances the next sequential to one past the confirmed sale.
        Assert.Equal(seq + 1, (int)p.Data("status")["proximoSequencial"]);
    }

    [Fact]
    public void RegrasDaColeta()
    {
        using var p = new Ponte();
        p.Inicia();
        p.Data("pagamento", new { tipo = 1, valor = "800" });
        // An answer outside the offered options is rejected with the options joined by " | ", and
        // the step stays open, as the PARCELADO answer below shows.
        var fora = p.Envia("responder", new { informacao = "TRES VEZES" });
        Assert.False((bool)fora["ok"]);
        Assert.Contains("A VISTA | PARCELADO", (string)fora["error"]);

        p.Responde("PARCELADO");
        Assert.Contains("'informacao'", (string)p.Envia("responder", new { })["error"]);

        // A new sale is refused while a collection is pending.
        Assert.False((bool)p.Envia("pagamento", new { tipo = 2, valor = "100" })["ok"]);
        Assert.True((bool)p.Data("status")["operacaoPendente"]);

        // Aborting ends with coletaRetorno "9" and clears the pending operation, after which
        // "responder" has nothing to answer and fails.
        var abortada = p.Data("responder", new { abortar = true });
        Assert.Equal("resultado", (string)abortada["type"]);
        Assert.Equal("9", (string)abortada["coletaRetorno"]);
        Assert.False((bool)p.Data("status")["operacaoPendente"]);
        Assert.False((bool)p.Envia("responder", new { })["ok"]);

        Assert.Contains("'valor'", (string)p.Envia("pagamento", new { tipo = 1 })["error"]);

        // A second "init" clears an open collection, so a new sale can start straight after.
        Assert.Equal("coleta", (string)p.Data("pagamento", new { tipo = 1, valor = "800" })["type"]);
        p.Data("init");
        Assert.False((bool)p.Data("status")["operacaoPendente"]);
        Assert.Equal("coleta", (string)p.Data("pagamento", new { tipo = 2, valor = "800" })["type"]);
    }

    [Fact]
    public void DebitoDesfeito()
    {
        using var p = new Ponte();
        p.Inicia();
        var cartao = p.Data("pagamento", new { tipo = 2, valor = "2500" });
        Assert.Equal("INSIRA OU PASSE O CARTAO", (string)cartao["mensagem"]);
        Assert.True((bool)p.Responde(new string[] { null })["precisaConfirmar"]);

        // acao 0 undoes the sale, and since no sequential remains afterwards, a further
        // "confirmar" fails.
        Assert.Equal("TRANSACAO DESFEITA", (string)p.Data("confirmar", new { acao = 0 })["mensagem"]);
        Assert.StartsWith("Sequencial da transação não informado", (string)p.Envia("confirmar")["error"]);
    }

    [Fact]
    public void Pix()
    {
        using var p = new Ponte();
        p.Inicia();
        var qr = p.Data("pix", new { valor = "4990" });
        // The 4990 cents appear as 49.90 inside the QR payload and as 49,90 in the base64-decoded
        // info text.
        Assert.Contains("540549.90", (string)qr["pixQrHex"]);
        var info = Encoding.UTF8.GetString(Convert.FromBase64String((string)qr["pixInfoBase64"]));
        Assert.Contains("49,90", info);

        var r = p.Responde(new string[] { null });
        Assert.True((bool)r["precisaConfirmar"]);
        Assert.Equal("PIX", (string)r["autorizacao"]["formaPagamento"]);
    }

    [Fact]
    public void RecuperarVendaAguardandoConfirmacao()
    {
        using var p = new Ponte();
        p.Inicia();
        p.Data("pagamento", new { tipo = 2, valor = "700" });
        var seq = (string)p.Responde(new string[] { null })["sequencial"];

        var r = p.Data("recuperar");
        Assert.Equal(seq, (string)r["sequencial"]);
        Assert.True((bool)r["precisaConfirmar"]);
    }

    [Fact]
    public void VendaPeloMenu()
    {
        // "--teste" starts the interactive menu; TudoAteSair collects everything printed until the
        // menu exits on option 0.
        using var p = new Ponte(args: "--teste");
        // Padrões da conexão, crédito, valor, PARCELADO, 9 parcelas (9 não aborta), cartão, ENTER confirma, sair.
        p.Escreve("\n\n\n1\n12345\n2\n9\n\n\n0");
        var saida = p.TudoAteSair();
        Assert.Contains("Conectado:", saida);
        Assert.Contains("VIA DA LOJA", saida);
        Assert.Contains("VIA DO CLIENTE", saida);
        Assert.Contains("VALOR R$ 123,45", saida);
        Assert.Contains("PARCELAS 9", saida);
        Assert.Contains("CONFIRMADA:", saida);
        Assert.Equal(0, p.Sai());
    }
}
