-- Stock and fiscal devices.

CREATE TABLE stock_levels (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    product_id uuid,
    warehouse_id uuid,
    quantity numeric,
    reorder_level numeric,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON stock_levels (tenant_id, branch_id, product_id, warehouse_id) WHERE is_deleted = false;

CREATE TABLE stock_movements (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    product_id uuid,
    warehouse_id uuid,
    type text,
    quantity numeric,
    unit_cost numeric,
    currency text,
    ref_document_type text,
    ref_document_id uuid,
    occurred_at_utc timestamp,
    note text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE stock_counts (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    warehouse_id uuid,
    code text,
    name text,
    status text,
    started_at_utc timestamp,
    completed_at_utc timestamp,
    note text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE stock_count_items (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    stock_count_id uuid,
    product_id uuid,
    product_name_snapshot text,
    expected_qty numeric,
    counted_qty numeric,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE stock_waste_entries (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    warehouse_id uuid,
    product_id uuid,
    quantity numeric,
    reason_code text,
    note text,
    as_recipe boolean,
    recipe_id uuid,
    unit_cost numeric,
    cost_source text,
    recorded_by uuid,
    occurred_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE production_runs (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    warehouse_id uuid,
    product_id uuid,
    recipe_id uuid,
    quantity numeric,
    produced_quantity numeric,
    total_cost numeric,
    cost_known boolean,
    recorded_by uuid,
    occurred_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE fiscal_devices (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    terminal_id uuid,
    vendor text,
    model text,
    serial_no text,
    firmware_version text,
    sections jsonb,
    synced_at_utc timestamp,
    agent_key_approved_at_utc timestamp,
    agent_key_approved_by uuid,
    agent_public_key text,
    agent_public_key_pending text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON fiscal_devices (tenant_id, terminal_id) WHERE is_deleted = false;

CREATE TABLE fiscal_section_maps (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    terminal_id uuid,
    tax_rate_bp integer,
    category_id uuid,
    section_no integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE fiscal_transactions (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    terminal_id uuid,
    branch_id uuid,
    cashier_id uuid,
    kind text,
    status text,
    basket_id uuid,
    device_serial_no text,
    total_kurus bigint,
    target_sale_id uuid,
    request jsonb,
    basket jsonb,
    result jsonb,
    sale_id uuid,
    error text,
    attempts integer,
    completed_at_utc timestamp,
    channel text,
    tsm_order_no integer,
    tsm_order_name text,
    manual_result_by uuid,
    result_source text,
    tsm_attempts integer,
    tsm_lease_until_utc timestamp,
    tsm_next_poll_at_utc timestamp,
    tsm_order_id text,
    tsm_poll_errors integer,
    tsm_processed_at_utc timestamp,
    tsm_status text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE fiscal_tsm_settings (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    email text,
    password_protected text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON fiscal_tsm_settings (tenant_id, branch_id) WHERE is_deleted = false;

CREATE TABLE fiscal_tsm_terminals (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    terminal_id uuid,
    csn text,
    all_devices boolean,
    match_id text,
    match_name text,
    tested_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);
CREATE UNIQUE INDEX ON fiscal_tsm_terminals (tenant_id, terminal_id) WHERE is_deleted = false;
