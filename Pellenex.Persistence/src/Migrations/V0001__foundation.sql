-- Shared pieces: sequences, functions, node and sync bookkeeping tables.
-- *_utc columns are timestamp holding UTC wall-clock time (the queries write NOW() AT TIME ZONE 'utc' and read
-- col AT TIME ZONE 'UTC'); sessions run in UTC so Npgsql's UTC DateTime parameters land unchanged.
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET timezone TO ''UTC''', current_database()); END $$;

CREATE SEQUENCE row_version_seq;
CREATE SEQUENCE outbox_origin_seq;
CREATE SEQUENCE fiscal_tsm_order_no_seq;

-- Must match TurkishSearch.Fold.
CREATE FUNCTION tr_fold(text) RETURNS text LANGUAGE sql IMMUTABLE
AS $$ SELECT lower(translate($1, 'İIıŞşĞğÜüÖöÇç', 'iiissgguuoocc')) $$;

-- A download apply (pellenex.sync_apply = 'on') keeps the incoming positive row_version; everything else gets a new one.
CREATE FUNCTION set_row_version() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF coalesce(current_setting('pellenex.sync_apply', true), '') <> 'on' OR coalesce(NEW.row_version, 0) <= 0 THEN
        NEW.row_version := nextval('row_version_seq');
    END IF;
    RETURN NEW;
END $$;

CREATE FUNCTION set_change_xid() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    NEW.change_xid := pg_current_xact_id();
    RETURN NEW;
END $$;

CREATE TABLE install_info (
    id boolean PRIMARY KEY,
    app_version text,
    first_installed_utc timestamp,
    last_upgraded_utc timestamp
);

CREATE TABLE idempotency_requests (
    tenant_id uuid,
    operation text,
    request_id uuid,
    payload_hash text,
    result_id uuid,
    actor_user_id uuid,
    created_at_utc timestamp DEFAULT (now() AT TIME ZONE 'utc'),
    CONSTRAINT idempotency_requests_pkey PRIMARY KEY (tenant_id, operation, request_id)
);

CREATE TABLE outbox_messages (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    aggregate_type text,
    aggregate_id uuid,
    operation text,
    payload_json jsonb,
    occurred_at_utc timestamp,
    retry_count integer DEFAULT 0,
    baseline_id uuid,
    realtime_dispatched_at_utc timestamp,
    last_error text,
    next_attempt_at_utc timestamp,
    origin_seq bigint DEFAULT nextval('outbox_origin_seq'),
    processed_at_utc timestamp,
    rejected_at_utc timestamp,
    sync_state text DEFAULT 'pending',
    xact_id xid8 DEFAULT pg_current_xact_id()
);

CREATE TABLE inbox_messages (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    server_message_id uuid UNIQUE,
    aggregate_type text,
    aggregate_id uuid,
    operation text,
    payload_json jsonb,
    server_row_version bigint,
    received_at_utc timestamp,
    occurred_at_utc timestamp,
    status text,
    branch_id uuid,
    origin_seq bigint,
    applied_at_utc timestamp,
    attempt_count integer DEFAULT 0,
    error_message text,
    last_error text,
    next_attempt_at_utc timestamp,
    quarantined_at_utc timestamp
);

CREATE TABLE sync_node_identity (
    node_id uuid,
    restore_generation uuid,
    recovery_state text,
    recovery_role text,
    recovery_reason text,
    recovery_started_at_utc timestamp
);
INSERT INTO sync_node_identity (node_id) VALUES (gen_random_uuid());

CREATE TABLE sync_cursors (
    tenant_id uuid PRIMARY KEY,
    last_server_version bigint,
    last_pulled_at_utc timestamp,
    last_xact_id bigint,
    last_feed_id uuid,
    feed_epoch text,
    feed_state text,
    feed_error text
);

CREATE TABLE sync_aggregate_origins (
    aggregate_type text,
    aggregate_id uuid,
    tenant_id uuid,
    owner_branch_id uuid,
    last_origin_seq bigint,
    created_at_utc timestamp,
    updated_at_utc timestamp,
    PRIMARY KEY (aggregate_type, aggregate_id)
);

CREATE TABLE sync_branch_credentials (
    branch_id uuid PRIMARY KEY,
    tenant_id uuid,
    key_hash text,
    key_prefix text,
    created_at_utc timestamp,
    created_by uuid,
    revoked_at_utc timestamp,
    revoked_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE sync_baselines (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    as_of_seq bigint,
    backup_reference text,
    superseded_count integer,
    baseline_rows integer,
    summary_json jsonb,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE party_balance_baselines (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    baseline_id uuid,
    party_type text,
    customer_id uuid,
    supplier_id uuid,
    amount numeric,
    ledger_net numeric,
    as_of_seq bigint,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE sync_branch_status (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    reported_at_utc timestamp,
    last_pull_at_utc timestamp,
    outbox_backlog integer,
    outbox_rejected integer,
    inbox_quarantined integer,
    inbox_blocked integer,
    hq_menu_version integer,
    feed_state text,
    created_at_utc timestamp,
    updated_at_utc timestamp,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE sync_branch_summaries (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    business_date date,
    summary_json jsonb,
    generated_at_utc timestamp,
    created_at_utc timestamp,
    updated_at_utc timestamp,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE sync_reconciliation_runs (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    from_date date,
    to_date date,
    status text,
    difference_count integer,
    report_json jsonb,
    run_at_utc timestamp,
    run_by uuid
);
