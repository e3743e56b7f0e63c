-- Branches, users, devices, terminals, settings and printing.

CREATE TABLE branches (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    code text,
    name text,
    address text,
    phone text,
    is_active boolean,
    is_default boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE users (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    full_name text,
    username text,
    pin_hash text,
    password_hash text,
    role text,
    is_active boolean,
    can_enter_stock boolean,
    last_login_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE user_branches (
    tenant_id uuid,
    branch_id uuid,
    user_id uuid
);

CREATE TABLE remember_tokens (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    user_id uuid,
    device_id text,
    token_hash text,
    pin_fingerprint text,
    last_used_at_utc timestamp,
    expires_at_utc timestamp,
    revoked_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE devices (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    name text,
    kind text,
    platform text,
    app_version text,
    secret_hash text,
    paired_at_utc timestamp,
    paired_by uuid,
    last_seen_at_utc timestamp,
    revoked_at_utc timestamp,
    revoked_by uuid,
    revoke_reason text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE device_pairing_codes (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    kind text,
    device_name text,
    code_hash text,
    expires_at_utc timestamp,
    used_at_utc timestamp,
    failed_attempts integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE action_approvals (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    capability text,
    sale_id uuid,
    approver_user_id uuid,
    requested_by uuid,
    token_hash text,
    expires_at_utc timestamp,
    used_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE business_profile (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    address text,
    phone text,
    tax_office text,
    tax_number text,
    setup_completed_at_utc timestamp,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE report_settings (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    business_day_start_minutes integer,
    auto_close_shifts boolean,
    blind_close boolean,
    max_cashier_discount_percent numeric,
    allow_remember_me boolean,
    service_charge_enabled boolean,
    service_charge_percent numeric,
    cover_enabled boolean,
    cover_amount_per_guest numeric,
    service_tax_id uuid,
    skip_before_prep_void_records boolean,
    kitchen_disabled boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE terminals (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    code text,
    name text,
    machine_id text,
    is_active boolean,
    fiscal_mode text DEFAULT 'Off',
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE warehouses (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    code text,
    name text,
    is_default boolean,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE currency_rates (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    code text,
    rate_to_try numeric,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);
CREATE UNIQUE INDEX ON currency_rates (tenant_id, code);

CREATE TABLE payment_methods (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    code text,
    sort_order integer,
    is_active boolean,
    kind text,
    operator_code text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE adjustment_reasons (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    code text,
    name text,
    kind text,
    requires_approval boolean,
    sort_order integer,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE income_expense_types (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    kind text,
    is_active boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE income_expense_entries (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    type_id uuid,
    kind text,
    amount numeric,
    entry_date date,
    note text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE couriers (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    name text,
    phone text,
    is_active boolean,
    note text,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE printers (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    station_id uuid,
    name text,
    role text,
    transport text,
    target text,
    port integer,
    width_chars integer,
    is_active boolean,
    fallback_printer_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE receipt_templates (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    name text,
    type text,
    width_chars integer,
    blocks_json jsonb,
    is_default boolean,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false,
    row_version bigint NOT NULL
);

CREATE TABLE print_jobs (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    kind text,
    source_id uuid,
    correlation_id uuid,
    station_code text,
    printer_id uuid,
    status text,
    copy_number integer,
    reprint_of uuid,
    reprint_reason text,
    payload bytea,
    attempt_count integer,
    next_attempt_at_utc timestamp,
    sending_started_at_utc timestamp,
    sent_at_utc timestamp,
    last_error text,
    resolved_by uuid,
    resolved_at_utc timestamp,
    resolution text,
    fallback_from_printer_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE kitchen_stations (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    code text,
    name text,
    is_default boolean,
    is_active boolean,
    sort_order integer,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);

CREATE TABLE routing_rules (
    id uuid PRIMARY KEY,
    tenant_id uuid,
    branch_id uuid,
    product_id uuid,
    category_id uuid,
    station_id uuid,
    created_at_utc timestamp,
    created_by uuid,
    updated_at_utc timestamp,
    updated_by uuid,
    is_deleted boolean NOT NULL DEFAULT false
);
