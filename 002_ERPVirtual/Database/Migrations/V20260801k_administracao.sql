-- Administração: configurações do sistema, painel, backup, log do sistema e envios de e-mail.

CREATE TABLE configuracao_sistema (
    id                        uuid PRIMARY KEY,
    empresa_id                uuid,
    smtp_host                 text,
    smtp_porta                integer,
    smtp_usa_ssl              boolean,
    smtp_usuario              text,
    smtp_senha                text,
    smtp_remetente            text,
    smtp_nome_remetente       text,
    nfe_assunto               text,
    nfe_corpo_email           text,
    menu_fixo                 boolean,
    alerta_vencimento_dias    integer,
    alerta_estoque_minimo     boolean,
    logout_inatividade_min    integer,
    abrir_pdf_automaticamente boolean,
    pasta_arquivos_base       text,
    criado_em                 timestamp DEFAULT NOW(),
    atualizado_em             timestamp
);

CREATE TABLE dashboard_config (
    id             serial PRIMARY KEY,
    empresa_id     uuid,
    preset         text,
    cards_json     text,
    atualizado_em  timestamp,
    atualizado_por text
);

CREATE TABLE backup_config (
    id               serial PRIMARY KEY,
    empresa_id       uuid,
    habilitado       boolean,
    frequencia       text,
    hora_agendamento integer,
    dia_semana       integer,
    destino          text,
    retencao         integer,
    ultima_execucao  timestamp
);

CREATE TABLE log_sistema (
    id           uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    empresa_id   uuid,
    usuario_id   uuid,
    usuario_nome text,
    data_hora    timestamp,
    nivel        text,
    categoria    text,
    acao         text,
    detalhe      text
);

CREATE TABLE email_envio_log (
    id              uuid PRIMARY KEY,
    empresa_id      uuid,
    data_hora       timestamp,
    destinatarios   text,
    assunto         text,
    tipo_envio      text,
    sucesso         boolean,
    mensagem_erro   text,
    criado_por      text,
    periodo_ano     integer,
    periodo_mes     integer,
    tipos_incluidos text,
    caminho_zip     text,
    caminho_pdf     text
);

CREATE UNIQUE INDEX idx_configuracao_sistema_empresa ON configuracao_sistema (empresa_id);
CREATE UNIQUE INDEX idx_dashboard_config_empresa ON dashboard_config (empresa_id);
CREATE UNIQUE INDEX idx_backup_config_empresa ON backup_config (empresa_id);
