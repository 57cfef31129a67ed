/*
 * E1_Tef01.c: stand-in (substituto simples) da biblioteca E1_Tef01.dll da Elgin, do Cliente TEF
 * e do pinpad, que não existem fora do Windows. Serve só para rodar e testar o tef-bridge aqui:
 * não fala com rede nem adquirente; guarda tudo em memória enquanto o processo vive e responde
 * no formato que o programa lê ({"codigo":..,"mensagem":..,"tef":{..}}).
 * O src/tef-bridge.csproj compila este arquivo como libE1_Tef01.so fora do Windows.
 * Nunca escreve no stdout nem no stderr: o stdout é o canal JSON do programa.
 */
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <cjson/cJSON.h>

#define PRODUTO_TEF 1
#define ERRO_SESSAO -1
#define ERRO_PARAMETRO -2
#define COLETA_INVALIDA "1"  /* automacao_coleta_retorno de uma resposta que o passo não aceita */
#define RETORNO_NEGADA "2"
#define CARTAO_TESTE "4111111111111111"
#define CHAVE_PIX "pix@loja.exemplo"
#define CNPJ_CREDENCIADORA "11222333000181"

/* Estado do processo. */
static char ip_cliente[64];
static int porta_cliente;
static bool cliente_configurado;
static char estabelecimento[128], loja[32], terminal[32];
static bool sessao_aberta;
static long ultimo_sequencial;
static char *resposta; /* última resposta devolvida: vale até a próxima chamada */
static long ultima_coleta, nsu_terminal;

/* A operação em coleta: o que já se sabe dela e o passo que espera resposta. */
enum tipo_operacao { OP_NENHUMA, OP_PAGAMENTO, OP_PIX, OP_ADM };
enum etapa { ETAPA_CREDITO_DEBITO, ETAPA_FORMA, ETAPA_PARCELAS, ETAPA_CARTAO, ETAPA_QRCODE, ETAPA_USUARIO, ETAPA_SENHA, ETAPA_NSU, ETAPA_VALOR };
static struct {
    enum tipo_operacao tipo;
    int codigo;      /* pagamento: 0 a escolher, 1 crédito, 2 débito; adm: a operação */
    char *valor, *forma, *usuario, *senha, *nsu;
    long sequencial;
    int parcelas;
    bool cartao_lido, pago;
    enum etapa etapa;
    char coleta[24]; /* automacao_coleta_sequencial do passo aberto */
} op;

/* As transações aprovadas, com a resposta final de cada uma. */
enum estado { AGUARDANDO, CONFIRMADA, DESFEITA };
struct transacao {
    long sequencial, nsu;
    long long valor;
    enum estado estado;
    bool cancelada;
    int original; /* num cancelamento, o índice da venda cancelada; senão -1 */
    cJSON *tef;
};
static struct transacao *transacoes;
static int total_transacoes;

static const char *devolve(char *texto)
{
    free(resposta);
    resposta = texto;
    return resposta;
}

static const char *texto(cJSON *o, const char *nome)
{
    cJSON *v = cJSON_GetObjectItemCaseSensitive(o, nome);
    return cJSON_IsString(v) ? v->valuestring : NULL;
}

static void numero(cJSON *o, const char *nome, long n)
{
    char t[24];
    snprintf(t, sizeof t, "%ld", n);
    cJSON_AddStringToObject(o, nome, t);
}

/* Monta a resposta; sem tef é recusa. A mensagem vale também como mensagemResultado, se o tef não tiver uma. */
static const char *responde(int codigo, const char *mensagem, cJSON *tef)
{
    cJSON *r = cJSON_CreateObject();
    cJSON_AddNumberToObject(r, "codigo", codigo);
    cJSON_AddStringToObject(r, "mensagem", mensagem);
    if (tef) {
        if (!cJSON_HasObjectItem(tef, "mensagemResultado"))
            cJSON_AddStringToObject(tef, "mensagemResultado", mensagem);
        cJSON_AddItemToObject(r, "tef", tef);
    }
    char *t = cJSON_PrintUnformatted(r);
    cJSON_Delete(r);
    return devolve(t);
}

static const char *recusa(int codigo, const char *mensagem) { return responde(codigo, mensagem, NULL); }

static cJSON *retorno(const char *valor)
{
    cJSON *tef = cJSON_CreateObject();
    cJSON_AddStringToObject(tef, "retorno", valor);
    return tef;
}

static bool so_digitos(const char *s)
{
    if (!s || !*s) return false;
    for (; *s; s++)
        if (*s < '0' || *s > '9') return false;
    return true;
}

static void descarta_operacao(void)
{
    free(op.valor); free(op.forma); free(op.usuario); free(op.senha); free(op.nsu);
    memset(&op, 0, sizeof op);
}

static char *copia(const char *s) { return s ? strdup(s) : NULL; }

/* ---------------- Sessão ---------------- */

int GetProdutoTef(void) { return PRODUTO_TEF; }

const char *GetClientTCP(void)
{
    char t[96] = "";
    if (cliente_configurado) snprintf(t, sizeof t, "%s;%d", ip_cliente, porta_cliente);
    return devolve(strdup(t));
}

const char *SetClientTCP(const char *ip, int porta)
{
    snprintf(ip_cliente, sizeof ip_cliente, "%s", ip);
    porta_cliente = porta;
    cliente_configurado = true;
    return GetClientTCP();
}

const char *ConfigurarDadosPDV(const char *textoPinpad, const char *versaoAC, const char *nomeEstabelecimento, const char *nomeLoja, const char *identificadorPontoCaptura)
{
    snprintf(estabelecimento, sizeof estabelecimento, "%s", nomeEstabelecimento);
    snprintf(loja, sizeof loja, "%s", nomeLoja);
    snprintf(terminal, sizeof terminal, "%s", identificadorPontoCaptura);
    return responde(0, "DADOS DO PDV CONFIGURADOS", cJSON_CreateObject());
}

const char *IniciarOperacaoTEF(const char *dadosCaptura)
{
    cJSON *d = cJSON_Parse(dadosCaptura);
    bool valido = cJSON_IsObject(d);
    cJSON_Delete(d);
    if (!valido) return recusa(ERRO_PARAMETRO, "DADOS DE CAPTURA INVALIDOS");
    sessao_aberta = true;
    cJSON *tef = retorno("1");
    if (ultimo_sequencial > 0) numero(tef, "sequencial", ultimo_sequencial);
    return responde(0, "OPERACAO TEF INICIADA", tef);
}

const char *FinalizarOperacaoTEF(int id)
{
    sessao_aberta = false;
    descarta_operacao();
    return responde(0, "OPERACAO TEF FINALIZADA", retorno("1"));
}

/* ---------------- Vendas e coletas ---------------- */

/* Abre um passo de coleta: um sequencial novo, a mensagem e, onde cabe, o campo de dado ou as opções. */
static const char *pede(enum etapa etapa, const char *mensagem, const char *tipo, const char *mascara, const char *opcoes)
{
    op.etapa = etapa;
    snprintf(op.coleta, sizeof op.coleta, "%ld", ++ultima_coleta);
    cJSON *tef = cJSON_CreateObject();
    cJSON_AddStringToObject(tef, "automacao_coleta_sequencial", op.coleta);
    if (tipo) cJSON_AddStringToObject(tef, "automacao_coleta_tipo", tipo);
    if (mascara) cJSON_AddStringToObject(tef, "automacao_coleta_mascara", mascara);
    if (opcoes) cJSON_AddStringToObject(tef, "automacao_coleta_opcao", opcoes);
    return responde(0, mensagem, tef);
}

/* Termina a operação em coleta sem resultado de transação (abortada, tempo esgotado, resposta inválida). */
static const char *encerra(const char *coleta_retorno, const char *mensagem)
{
    descarta_operacao();
    cJSON *tef = cJSON_CreateObject();
    cJSON_AddStringToObject(tef, "automacao_coleta_retorno", coleta_retorno);
    return responde(0, mensagem, tef);
}

static const char *nega(const char *mensagem)
{
    descarta_operacao();
    return responde(0, mensagem, retorno(RETORNO_NEGADA));
}

static char *reais(long long centavos)
{
    char *t = malloc(32);
    snprintf(t, 32, "%lld,%02lld", centavos / 100, centavos % 100);
    return t;
}

static void comprovante(cJSON *tef, const char *campo, const char *titulo, const char *via)
{
    char *t, *valor = reais(atoll(texto(tef, "valorTotal")));
    size_t n;
    FILE *f = open_memstream(&t, &n);
    fprintf(f, "%s\r\n%s\r\nLOJA %s  TERMINAL %s\r\nVALOR R$ %s\r\nPARCELAS %s\r\nNSU %s  AUT %s\r\n%s\r\n",
            titulo, estabelecimento, loja, terminal, valor, texto(tef, "numeroParcelas"),
            texto(tef, "nsuTerminal"), texto(tef, "codigoAutorizacao"), via);
    fclose(f);
    cJSON_AddStringToObject(tef, campo, t);
    free(t);
    free(valor);
}

/* Bandeira pelo primeiro dígito do cartão lido. */
static const char *bandeira(const char *pan)
{
    switch (pan[0]) {
    case '3': return "AMEX";
    case '4': return "VISA";
    case '5': return "MASTERCARD";
    case '6': return "ELO";
    default: return "OUTRA";
    }
}

/* Aprova a operação em coleta (venda, ou cancelamento da transação 'original') e a guarda aguardando confirmação. */
static const char *aprova(int original)
{
    static const char *copiados[] = { "nomeBandeira", "panMascarado", "tipoCartao", "formaPagamento", "numeroParcelas" };
    cJSON *tef = retorno("0"), *base = original >= 0 ? transacoes[original].tef : NULL;
    char titulo[48], autorizacao[8];
    long nsu = ++nsu_terminal;
    numero(tef, "sequencial", op.sequencial);
    numero(tef, "nsuTerminal", nsu);
    numero(tef, "nsuTransacao", 100000 + nsu);
    snprintf(autorizacao, sizeof autorizacao, "%06ld", (nsu * 7919) % 1000000);
    cJSON_AddStringToObject(tef, "codigoAutorizacao", autorizacao);
    cJSON_AddStringToObject(tef, "valorTotal", op.valor);
    cJSON_AddStringToObject(tef, "cnpjCredenciadora", CNPJ_CREDENCIADORA);
    if (base) {
        for (size_t i = 0; i < sizeof copiados / sizeof *copiados; i++) {
            cJSON *v = cJSON_GetObjectItemCaseSensitive(base, copiados[i]);
            if (v) cJSON_AddItemToObject(tef, copiados[i], cJSON_Duplicate(v, 1));
        }
        snprintf(titulo, sizeof titulo, "CANCELAMENTO");
    } else if (op.tipo == OP_PIX) {
        cJSON_AddStringToObject(tef, "formaPagamento", "PIX");
        cJSON_AddStringToObject(tef, "numeroParcelas", "1");
        snprintf(titulo, sizeof titulo, "PIX");
    } else {
        const char *pan = getenv("PINPAD_CARTAO");
        if (!pan || !*pan) pan = CARTAO_TESTE;
        char *mascarado = strdup(pan);
        for (size_t i = 6, n = strlen(pan); i + 4 < n; i++) mascarado[i] = '*';
        const char *tipo = op.codigo == 1 ? "CREDITO" : "DEBITO", *forma = op.forma ? op.forma : "A VISTA";
        cJSON_AddStringToObject(tef, "nomeBandeira", bandeira(pan));
        cJSON_AddStringToObject(tef, "panMascarado", mascarado);
        cJSON_AddStringToObject(tef, "tipoCartao", tipo);
        cJSON_AddStringToObject(tef, "formaPagamento", forma);
        numero(tef, "numeroParcelas", op.parcelas ? op.parcelas : 1);
        snprintf(titulo, sizeof titulo, "%s %s", tipo, forma);
        free(mascarado);
    }
    comprovante(tef, "comprovanteDiferenciadoLoja", titulo, "VIA DA LOJA");
    comprovante(tef, "comprovanteDiferenciadoPortador", titulo, "VIA DO CLIENTE");
    cJSON_AddStringToObject(tef, "mensagemResultado", "TRANSACAO APROVADA");

    transacoes = realloc(transacoes, (total_transacoes + 1) * sizeof *transacoes);
    transacoes[total_transacoes++] = (struct transacao){ op.sequencial, nsu, atoll(op.valor), AGUARDANDO, false, original, cJSON_Duplicate(tef, 1) };
    ultimo_sequencial = op.sequencial;
    descarta_operacao();
    return responde(0, "TRANSACAO APROVADA", tef);
}

/* Texto do QR Code PIX (copia e cola, padrão EMV), com o valor na tag 54 e o CRC16 na 63. */
static void campo_emv(FILE *f, const char *id, const char *valor) { fprintf(f, "%s%02zu%s", id, strlen(valor), valor); }

static unsigned crc16(const char *s, size_t n)
{
    unsigned crc = 0xFFFF;
    while (n--) {
        crc ^= (unsigned char)*s++ << 8;
        for (int i = 0; i < 8; i++) crc = crc & 0x8000 ? (crc << 1) ^ 0x1021 : crc << 1;
    }
    return crc & 0xFFFF;
}

static char *emv_pix(void)
{
    char *t, conta[64], valor[32], nome[26], txid[32], adicional[40];
    size_t n;
    long long c = atoll(op.valor);
    snprintf(conta, sizeof conta, "0014br.gov.bcb.pix01%02zu%s", strlen(CHAVE_PIX), CHAVE_PIX);
    snprintf(valor, sizeof valor, "%lld.%02lld", c / 100, c % 100);
    snprintf(nome, sizeof nome, "%.25s", *estabelecimento ? estabelecimento : "LOJA");
    snprintf(txid, sizeof txid, "TEF%ld", op.sequencial);
    snprintf(adicional, sizeof adicional, "05%02zu%s", strlen(txid), txid);
    FILE *f = open_memstream(&t, &n);
    campo_emv(f, "00", "01");
    campo_emv(f, "26", conta);
    campo_emv(f, "52", "0000");
    campo_emv(f, "53", "986");
    campo_emv(f, "54", valor);
    campo_emv(f, "58", "BR");
    campo_emv(f, "59", nome);
    campo_emv(f, "60", "CIDADE");
    campo_emv(f, "62", adicional);
    fputs("6304", f);
    fflush(f);
    fprintf(f, "%04X", crc16(t, n));
    fclose(f);
    return t;
}

static char *base64(const char *s)
{
    static const char abc[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t n = strlen(s);
    char *t = malloc(4 * ((n + 2) / 3) + 1), *p = t;
    for (size_t i = 0; i < n; i += 3) {
        unsigned v = (unsigned char)s[i] << 16 | (i + 1 < n ? (unsigned char)s[i + 1] << 8 : 0) | (i + 2 < n ? (unsigned char)s[i + 2] : 0);
        *p++ = abc[v >> 18 & 63];
        *p++ = abc[v >> 12 & 63];
        *p++ = i + 1 < n ? abc[v >> 6 & 63] : '=';
        *p++ = i + 2 < n ? abc[v & 63] : '=';
    }
    *p = 0;
    return t;
}

static const char *pede_qrcode(void)
{
    char info[64], *valor = reais(atoll(op.valor));
    snprintf(info, sizeof info, "VALOR R$ %s SEQUENCIAL %ld", valor, op.sequencial);
    char *emv = emv_pix(), *dados = base64(info), *mensagem = malloc(strlen(emv) + strlen(dados) + 9);
    sprintf(mensagem, "QRCODE;%s;%s", emv, dados);
    const char *r = pede(ETAPA_QRCODE, mensagem, NULL, NULL, NULL);
    free(valor); free(emv); free(dados); free(mensagem);
    return r;
}

static const char *conclui_adm(void);

/* Pede o primeiro dado que falta à operação em coleta; sem nada faltando, conclui. */
static const char *avanca(void)
{
    switch (op.tipo) {
    case OP_PAGAMENTO:
        if (op.codigo == 0) return pede(ETAPA_CREDITO_DEBITO, "SELECIONE O TIPO DE CARTAO", NULL, NULL, "CREDITO;DEBITO");
        if (op.codigo == 1 && !op.forma) return pede(ETAPA_FORMA, "FORMA DE PAGAMENTO", NULL, NULL, "A VISTA;PARCELADO");
        if (op.codigo == 1 && strcmp(op.forma, "PARCELADO") == 0 && !op.parcelas)
            return pede(ETAPA_PARCELAS, "NUMERO DE PARCELAS (2 A 12)", "N", NULL, NULL);
        if (!op.cartao_lido) return pede(ETAPA_CARTAO, "INSIRA OU PASSE O CARTAO", NULL, NULL, NULL);
        return aprova(-1);
    case OP_PIX:
        return op.pago ? aprova(-1) : pede_qrcode();
    default:
        if (!op.usuario) return pede(ETAPA_USUARIO, "DIGITE O USUARIO ADMINISTRADOR", "A", NULL, NULL);
        if (!op.senha) return pede(ETAPA_SENHA, "DIGITE A SENHA DO ADMINISTRADOR", "X", "********", NULL);
        if (op.codigo == 1 && !op.nsu) return pede(ETAPA_NSU, "NSU DA TRANSACAO A CANCELAR", "N", NULL, NULL);
        if (op.codigo == 1 && !op.valor) return pede(ETAPA_VALOR, "VALOR DA TRANSACAO A CANCELAR (CENTAVOS)", "N", NULL, NULL);
        return conclui_adm();
    }
}

/* Guarda a resposta do passo aberto; false quando o passo não a aceita. */
static bool aceita(const char *info)
{
    switch (op.etapa) {
    case ETAPA_CREDITO_DEBITO:
        op.codigo = strcmp(info, "CREDITO") == 0 ? 1 : strcmp(info, "DEBITO") == 0 ? 2 : 0;
        return op.codigo != 0;
    case ETAPA_FORMA:
        if (strcmp(info, "A VISTA") != 0 && strcmp(info, "PARCELADO") != 0) return false;
        op.forma = strdup(info);
        return true;
    case ETAPA_PARCELAS:
        op.parcelas = so_digitos(info) && strlen(info) <= 2 ? atoi(info) : 0;
        return op.parcelas >= 2 && op.parcelas <= 12;
    case ETAPA_CARTAO:
        return op.cartao_lido = true;
    case ETAPA_QRCODE:
        return op.pago = true;
    case ETAPA_USUARIO:
        return *info && (op.usuario = strdup(info));
    case ETAPA_SENHA:
        return *info && (op.senha = strdup(info));
    case ETAPA_NSU:
        return so_digitos(info) && (op.nsu = strdup(info));
    default:
        return so_digitos(info) && (op.valor = strdup(info));
    }
}

/* Resposta ao passo aberto ("novaTransacao" false). */
static const char *continua(enum tipo_operacao tipo, const char *dados)
{
    cJSON *d = cJSON_Parse(dados);
    const char *seq = texto(d, "automacao_coleta_sequencial"), *ret = texto(d, "automacao_coleta_retorno"), *info = texto(d, "automacao_coleta_informacao");
    const char *r;
    if (op.tipo != tipo || !seq || strcmp(seq, op.coleta) != 0)
        r = recusa(ERRO_PARAMETRO, "NENHUMA COLETA EM ANDAMENTO COM ESSE SEQUENCIAL");
    else if (ret && strcmp(ret, "0") != 0)
        r = encerra(ret, strcmp(ret, "8") == 0 ? "TEMPO ESGOTADO" : "OPERACAO CANCELADA");
    else if (!aceita(info ? info : ""))
        r = encerra(COLETA_INVALIDA, "DADO INVALIDO: OPERACAO CANCELADA");
    else
        r = avanca();
    cJSON_Delete(d);
    return r;
}

/* Operação nova: confere a sessão e os dados, e pede o primeiro passo. */
static const char *inicia(enum tipo_operacao tipo, int codigo, const char *dados)
{
    if (!sessao_aberta) return recusa(ERRO_SESSAO, "OPERACAO TEF NAO INICIADA");
    descarta_operacao();
    cJSON *d = cJSON_Parse(dados);
    const char *erro = NULL, *seq = texto(d, "sequencial");
    op.tipo = tipo;
    op.codigo = codigo;
    op.valor = copia(texto(d, "valorTotal"));
    op.usuario = copia(texto(d, "admUsuario"));
    op.senha = copia(texto(d, "admSenha"));
    op.nsu = copia(texto(d, "nsuTerminal"));
    if (!cJSON_IsObject(d))
        erro = "DADOS DE CAPTURA INVALIDOS";
    else if (tipo == OP_ADM && (codigo < 1 || codigo > 3))
        erro = "OPERACAO ADMINISTRATIVA INVALIDA";
    else if (tipo == OP_ADM && ((op.usuario && !*op.usuario) || (op.senha && !*op.senha)))
        erro = "USUARIO OU SENHA EM BRANCO";
    else if (tipo != OP_ADM && !(so_digitos(op.valor) && strlen(op.valor) <= 15 && atoll(op.valor) > 0))
        erro = "VALOR INVALIDO";
    else if (seq && !so_digitos(seq))
        erro = "SEQUENCIAL INVALIDO";
    op.sequencial = seq ? atol(seq) : ultimo_sequencial + 1;
    if (!erro && (tipo != OP_ADM || codigo == 1) && op.sequencial <= ultimo_sequencial)
        erro = "SEQUENCIAL DUPLICADO";
    cJSON_Delete(d);
    if (erro) {
        descarta_operacao();
        return recusa(ERRO_PARAMETRO, erro);
    }
    return avanca();
}

const char *RealizarPagamentoTEF(int codigoOperacao, const char *dadosCaptura, bool novaTransacao)
{
    if (!novaTransacao) return continua(OP_PAGAMENTO, dadosCaptura);
    if (codigoOperacao < 0 || codigoOperacao > 2) return recusa(ERRO_PARAMETRO, "CODIGO DE OPERACAO INVALIDO");
    return inicia(OP_PAGAMENTO, codigoOperacao, dadosCaptura);
}

const char *RealizarPixTEF(const char *dadosCaptura, bool novaTransacao)
{
    return novaTransacao ? inicia(OP_PIX, 0, dadosCaptura) : continua(OP_PIX, dadosCaptura);
}

const char *ConfirmarOperacaoTEF(int id, int acao)
{
    struct transacao *t = NULL;
    for (int i = 0; i < total_transacoes; i++)
        if (transacoes[i].sequencial == id && transacoes[i].estado == AGUARDANDO) t = &transacoes[i];
    if (!t) return recusa(ERRO_PARAMETRO, "NENHUMA TRANSACAO AGUARDANDO CONFIRMACAO COM ESSE SEQUENCIAL");
    if (acao != 0 && acao != 1) return recusa(ERRO_PARAMETRO, "ACAO INVALIDA");
    t->estado = acao ? CONFIRMADA : DESFEITA;
    if (acao && t->original >= 0) transacoes[t->original].cancelada = true;
    cJSON *tef = retorno("1");
    numero(tef, "sequencial", t->sequencial);
    return responde(0, acao ? "TRANSACAO CONFIRMADA" : "TRANSACAO DESFEITA", tef);
}

/* A resposta final da última transação, como está agora. */
const char *RecuperarOperacaoTEF(const char *dadosCaptura)
{
    static const char *mensagens[] = { "TRANSACAO APROVADA", "TRANSACAO CONFIRMADA", "TRANSACAO DESFEITA" };
    if (total_transacoes == 0) return responde(0, "NENHUMA TRANSACAO PARA RECUPERAR", cJSON_CreateObject());
    struct transacao *t = &transacoes[total_transacoes - 1];
    cJSON *tef = cJSON_Duplicate(t->tef, 1);
    cJSON_ReplaceItemInObject(tef, "retorno", cJSON_CreateString(t->estado == AGUARDANDO ? "0" : "1"));
    cJSON_DeleteItemFromObject(tef, "mensagemResultado");
    return responde(0, mensagens[t->estado], tef);
}

/* ---------------- Operações administrativas ---------------- */

static const char *cancela(void)
{
    for (int i = 0; i < total_transacoes; i++) {
        struct transacao *t = &transacoes[i];
        if (t->original < 0 && t->estado != DESFEITA && !t->cancelada && t->nsu == atol(op.nsu) && t->valor == atoll(op.valor))
            return aprova(i);
    }
    return nega("TRANSACAO NAO ENCONTRADA PARA CANCELAMENTO");
}

static const char *pendentes(void)
{
    char *lista, *valor;
    size_t n;
    FILE *f = open_memstream(&lista, &n);
    for (int i = 0; i < total_transacoes; i++)
        if (transacoes[i].estado == AGUARDANDO) {
            valor = reais(transacoes[i].valor);
            fprintf(f, "%sSEQUENCIAL %ld  NSU %ld  R$ %s", ftell(f) ? "\r\n" : "TRANSACOES PENDENTES:\r\n", transacoes[i].sequencial, transacoes[i].nsu, valor);
            free(valor);
        }
    fclose(f);
    descarta_operacao();
    const char *r = responde(0, n ? lista : "NENHUMA TRANSACAO PENDENTE", retorno("1"));
    free(lista);
    return r;
}

static const char *reimprime(void)
{
    if (total_transacoes == 0) return nega("NENHUMA TRANSACAO PARA REIMPRIMIR");
    cJSON *tef = retorno("1"), *ultima = transacoes[total_transacoes - 1].tef;
    cJSON_AddItemToObject(tef, "comprovanteDiferenciadoLoja", cJSON_Duplicate(cJSON_GetObjectItemCaseSensitive(ultima, "comprovanteDiferenciadoLoja"), 1));
    cJSON_AddItemToObject(tef, "comprovanteDiferenciadoPortador", cJSON_Duplicate(cJSON_GetObjectItemCaseSensitive(ultima, "comprovanteDiferenciadoPortador"), 1));
    descarta_operacao();
    return responde(0, "REIMPRESSAO DA ULTIMA TRANSACAO", tef);
}

static const char *conclui_adm(void)
{
    return op.codigo == 1 ? cancela() : op.codigo == 2 ? pendentes() : reimprime();
}

const char *RealizarAdmTEF(int codigoOperacao, const char *dadosCaptura, bool novaTransacao)
{
    return novaTransacao ? inicia(OP_ADM, codigoOperacao, dadosCaptura) : continua(OP_ADM, dadosCaptura);
}

/* ---------------- Pinpad ---------------- */

/* O valor que o cliente digita no pinpad vem de PINPAD_ENTRADA, no ambiente do processo. */
const char *RealizarColetaPinPad(int tipoColeta, bool confirmar)
{
    const char *valor = getenv("PINPAD_ENTRADA");
    if (!valor || !*valor) return recusa(ERRO_PARAMETRO, "NADA FOI DIGITADO NO PINPAD");
    cJSON *tef = cJSON_CreateObject();
    cJSON_AddStringToObject(tef, "mensagemResultado", valor);
    return responde(0, confirmar ? "DADO DIGITADO E CONFIRMADO NO PINPAD" : "DADO DIGITADO NO PINPAD", tef);
}

const char *ConfirmarCapturaPinPad(int tipoCaptura, const char *dadosCaptura)
{
    if (!dadosCaptura || !*dadosCaptura) return recusa(ERRO_PARAMETRO, "NADA A CONFIRMAR NO PINPAD");
    cJSON *tef = cJSON_CreateObject();
    cJSON_AddStringToObject(tef, "mensagemResultado", dadosCaptura);
    return responde(0, "DADO CONFIRMADO NO PINPAD", tef);
}
