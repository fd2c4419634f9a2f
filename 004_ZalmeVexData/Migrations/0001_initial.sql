-- 0001_initial.sql: the till's schema, embedded as ZalmeVex.Data.Migrations.0001_initial.sql and run by MigrationRunner.
-- Every table and column the SQL of 003-009 reads or writes.
-- Conventions (from the code): ids Guid -> TEXT 'D' format; md_* / modifier / station ids INTEGER rowid; no NOT NULL on purpose
-- (sync code may bind NULL; DEFAULTs cover omitted columns); money *_minor and price_with_vat INTEGER hundredths;
-- quantity/stock_qty/cancelled_qty INTEGER thousandths; vat_rate/percent/discount_percent INTEGER hundredths (1800 = 18%);
-- enums as their C# names ('Open','Receipt','Cash',...); bools 0/1; dates 'yyyy-MM-dd'; times 'yyyy-MM-dd HH:mm:ss[.fff]' local;
-- business_day_start 'HH:mm'. The runner sets PRAGMA user_version after the script; the script itself does not.
-- settings / terminal / sync
CREATE TABLE IF NOT EXISTS sys_setting (key TEXT PRIMARY KEY, value TEXT); -- LocalSettings.OpenAsync may have created it already
CREATE TABLE sys_terminal (id TEXT PRIMARY KEY, name TEXT, role TEXT DEFAULT 'Standalone',
  vertical TEXT DEFAULT 'Restaurant', default_screen_mode TEXT DEFAULT 'Touch', pos_name TEXT DEFAULT '',
  is_vat_payer INTEGER DEFAULT 1, business_day_start TEXT DEFAULT '05:00', auto_logout_seconds INTEGER DEFAULT 120,
  licensee_id TEXT, warehouse_id TEXT, pos_number TEXT);
CREATE TABLE sys_sync_cursor (entity TEXT PRIMARY KEY, cursor TEXT, last_success_at TEXT, last_error TEXT);
-- master data
CREATE TABLE md_vat_group (group_code TEXT PRIMARY KEY, rate INTEGER DEFAULT 0, valid_from TEXT);
CREATE TABLE md_product_group (id INTEGER PRIMARY KEY, remote_id INTEGER UNIQUE, erp_id TEXT UNIQUE, is_local INTEGER DEFAULT 0,
  name TEXT DEFAULT '', short_name TEXT DEFAULT '', color TEXT, sort_order INTEGER DEFAULT 0,
  show_in_sale INTEGER DEFAULT 1, removed INTEGER DEFAULT 0, last_change TEXT,
  image_is_local INTEGER DEFAULT 0, image_cached_hash TEXT, image_file TEXT);
CREATE TABLE md_product (id INTEGER PRIMARY KEY, remote_id INTEGER UNIQUE, erp_id TEXT UNIQUE, is_local INTEGER DEFAULT 0,
  code TEXT DEFAULT '', name TEXT DEFAULT '', short_name TEXT DEFAULT '', group_id INTEGER, uom TEXT DEFAULT '',
  price_with_vat INTEGER DEFAULT 0, vat_rate INTEGER DEFAULT 0, vat_group TEXT DEFAULT 'A', made_in_mk INTEGER DEFAULT 0,
  button_color TEXT, image_id TEXT, image_hash TEXT, image_is_local INTEGER DEFAULT 0, image_cached_hash TEXT, image_file TEXT,
  stock_qty INTEGER DEFAULT 0, removed INTEGER DEFAULT 0, search_key TEXT DEFAULT '', last_change TEXT);
CREATE TABLE md_barcode (id INTEGER PRIMARY KEY, remote_id INTEGER UNIQUE, erp_id TEXT UNIQUE, product_id INTEGER,
  barcode TEXT, removed INTEGER DEFAULT 0, last_change TEXT);
CREATE TABLE md_user (id INTEGER PRIMARY KEY, remote_id INTEGER UNIQUE, erp_id TEXT UNIQUE, is_local INTEGER DEFAULT 0,
  username TEXT DEFAULT '', display_name TEXT DEFAULT '', pin TEXT DEFAULT '', is_supervisor INTEGER DEFAULT 0,
  can_discount INTEGER DEFAULT 0, discount_limit INTEGER, is_active INTEGER DEFAULT 1, removed INTEGER DEFAULT 0, last_change TEXT);
CREATE TABLE customer (id TEXT PRIMARY KEY, remote_id INTEGER, erp_id TEXT, code TEXT, name TEXT, edb TEXT, address TEXT, city TEXT,
  phone TEXT DEFAULT '', email TEXT DEFAULT '', is_vat_payer INTEGER DEFAULT 0, origin TEXT DEFAULT 'Till',
  created_by_user_id INTEGER, created_at TEXT, removed INTEGER DEFAULT 0, last_change TEXT, search_key TEXT DEFAULT '');
-- documents
CREATE TABLE document (id TEXT PRIMARY KEY, kind TEXT, status TEXT, vertical TEXT, business_date TEXT,
  terminal_id TEXT, table_id TEXT, table_name TEXT DEFAULT '', owner_user_id INTEGER, customer_id TEXT,
  original_document_id TEXT, split_from_document_id TEXT, opened_at TEXT, guests INTEGER DEFAULT 0,
  version INTEGER DEFAULT 1, number INTEGER, fiscal_mode TEXT, total_minor INTEGER DEFAULT 0, closed_at TEXT,
  closed_by_user_id INTEGER, note TEXT, pre_bill_printed_at TEXT, pre_bill_copies INTEGER DEFAULT 0);
CREATE TABLE document_line (id TEXT PRIMARY KEY, document_id TEXT REFERENCES document(id), line_no INTEGER,
  round_no INTEGER DEFAULT 0, product_id INTEGER, code TEXT, name TEXT, uom TEXT, quantity INTEGER,
  unit_price_minor INTEGER, vat_group TEXT, vat_rate INTEGER, made_in_mk INTEGER DEFAULT 0,
  discount_kind TEXT DEFAULT 'None', discount_percent INTEGER DEFAULT 0, discount_amount INTEGER DEFAULT 0,
  total_minor INTEGER DEFAULT 0, status TEXT DEFAULT 'Active', moved_from_line_id TEXT, merged_from_document_id TEXT,
  merged_from_table TEXT DEFAULT '', guest_no INTEGER, price_rule TEXT, comment TEXT, parent_line_id TEXT,
  added_by_user_id INTEGER, added_terminal_id TEXT, added_at TEXT, cancelled_qty INTEGER, cancel_reason TEXT,
  cancelled_by_user_id INTEGER, cancelled_at TEXT, version INTEGER DEFAULT 1);
CREATE TABLE document_payment (id TEXT PRIMARY KEY, document_id TEXT REFERENCES document(id), type TEXT,
  amount_minor INTEGER, tendered_minor INTEGER DEFAULT 0, change_minor INTEGER DEFAULT 0, created_at TEXT);
CREATE TABLE document_round (id TEXT PRIMARY KEY, document_id TEXT, -- no FK: DeleteOpenAsync does not check rounds
  round_no INTEGER,
  confirmed_at TEXT, confirmed_by_user_id INTEGER, confirmed_terminal_id TEXT);
CREATE TABLE change_log (id INTEGER PRIMARY KEY, entity TEXT, entity_id TEXT, changed_at TEXT);
CREATE TABLE shop_sequence (kind TEXT, year INTEGER, last_number INTEGER, PRIMARY KEY (kind, year));
CREATE TABLE outbox (id TEXT PRIMARY KEY, entity_type TEXT, entity_id TEXT, priority INTEGER DEFAULT 50,
  payload_json TEXT, status TEXT DEFAULT 'Pending', created_at TEXT, sent_at TEXT, attempts INTEGER DEFAULT 0,
  last_error TEXT, next_attempt_at TEXT, erp_id TEXT);
CREATE TABLE audit_log (id TEXT PRIMARY KEY, at TEXT, terminal_id TEXT, user_id INTEGER, approver_user_id INTEGER,
  action TEXT, entity TEXT, entity_id TEXT, data_json TEXT);
-- fiscal
CREATE TABLE fiscal_closure (id TEXT PRIMARY KEY, device_id TEXT, business_date TEXT, z_number INTEGER, totals_json TEXT, created_at TEXT);
-- read by CashSettlementService
CREATE TABLE fiscal_cash_movement (id TEXT PRIMARY KEY, business_date TEXT, user_id INTEGER, amount_minor INTEGER, created_at TEXT);
CREATE TABLE fiscal_print_job (id TEXT PRIMARY KEY, document_id TEXT UNIQUE, is_void INTEGER DEFAULT 0, state TEXT,
  attempts INTEGER DEFAULT 0, slip_number INTEGER DEFAULT 0, last_error TEXT, created_at TEXT, updated_at TEXT,
  terminal_id TEXT DEFAULT '', total_minor INTEGER DEFAULT 0);
-- SqliteDocumentStore.DeleteEmptyAsync asks fiscal_job whether a bill went to the fiscal printer: the print jobs answer it.
CREATE VIEW fiscal_job AS SELECT id, document_id FROM fiscal_print_job;
CREATE TABLE fiscal_recovered_receipt (id TEXT PRIMARY KEY, device_id TEXT DEFAULT '', document_id TEXT REFERENCES document(id),
  device_slip_number INTEGER, amount_minor INTEGER, detected_at TEXT);
CREATE TABLE cash_settlement (id TEXT PRIMARY KEY, owner_user_id INTEGER, business_date TEXT, expected_json TEXT,
  counted_cash_minor INTEGER, difference_minor INTEGER, created_by_user_id INTEGER, created_at TEXT,
  cancelled_at TEXT, cancelled_by_user_id INTEGER, version INTEGER DEFAULT 1);
CREATE TABLE shift_cash_count (id TEXT PRIMARY KEY, user_id INTEGER, business_date TEXT, since TEXT, counted_at TEXT,
  expected_minor INTEGER, counted_minor INTEGER, notes_json TEXT);
CREATE TABLE erp_invoice (document_id TEXT PRIMARY KEY, number TEXT, pdf_url TEXT, received_at TEXT);
-- misc till
CREATE TABLE day_message (id TEXT PRIMARY KEY, business_date TEXT, text TEXT, created_by_user_id INTEGER,
  created_at TEXT, is_active INTEGER DEFAULT 1);
CREATE TABLE guest_promotion (id TEXT PRIMARY KEY, source TEXT, remote_key TEXT, hash TEXT, sort_order INTEGER DEFAULT 0,
  image TEXT, updated_at TEXT);
CREATE TABLE table_call (remote_id INTEGER PRIMARY KEY, token TEXT, table_name TEXT, kind TEXT, called_at TEXT, handled_at TEXT);
CREATE TABLE user_key (code_hash TEXT PRIMARY KEY, user_id INTEGER, created_at TEXT, created_by_user_id INTEGER);
-- floor
CREATE TABLE zalmevex_section (id TEXT PRIMARY KEY, name TEXT, sort_order INTEGER DEFAULT 0, image_file TEXT,
  image_width INTEGER DEFAULT 0, image_height INTEGER DEFAULT 0, is_active INTEGER DEFAULT 1, version INTEGER DEFAULT 1);
CREATE TABLE zalmevex_table (id TEXT PRIMARY KEY, section_id TEXT, name TEXT, name_key TEXT, grid_row INTEGER DEFAULT 0,
  grid_col INTEGER DEFAULT 0, seats INTEGER DEFAULT 0, is_active INTEGER DEFAULT 1, is_fixed INTEGER DEFAULT 1,
  plan_x INTEGER, plan_y INTEGER, plan_w INTEGER, plan_h INTEGER, shape TEXT, rotation INTEGER DEFAULT 0, type_id TEXT,
  version INTEGER DEFAULT 1);
CREATE TABLE zalmevex_table_type (id TEXT PRIMARY KEY, name TEXT, shape TEXT, image_file TEXT, is_active INTEGER DEFAULT 1,
  version INTEGER DEFAULT 1);
CREATE TABLE zalmevex_floor_object (id TEXT PRIMARY KEY, section_id TEXT, kind TEXT, plan_x INTEGER, plan_y INTEGER,
  plan_w INTEGER, plan_h INTEGER, rotation INTEGER DEFAULT 0, shape TEXT, image_file TEXT, color TEXT, text TEXT,
  sort_order INTEGER DEFAULT 0, is_active INTEGER DEFAULT 1, version INTEGER DEFAULT 1);
CREATE TABLE zalmevex_table_state (table_id TEXT PRIMARY KEY, note TEXT, reserved_name TEXT, reserved_time TEXT, reserved_comment TEXT, updated_at TEXT);
CREATE TABLE zalmevex_table_qr (table_id TEXT PRIMARY KEY, token TEXT UNIQUE, created_at TEXT);
CREATE TABLE zalmevex_work_shift (id TEXT PRIMARY KEY, user_id INTEGER, clock_in TEXT, clock_out TEXT, closed_by INTEGER,
  note TEXT, version INTEGER DEFAULT 1);
-- menu / pricing / kitchen
CREATE TABLE zalmevex_price_rule (id TEXT PRIMARY KEY, name TEXT, percent INTEGER, days INTEGER,
  from_minute INTEGER, to_minute INTEGER, is_active INTEGER DEFAULT 1, remote_id TEXT, erp_id TEXT,
  version INTEGER DEFAULT 1);
CREATE UNIQUE INDEX ux_price_rule_erp ON zalmevex_price_rule(erp_id) WHERE erp_id IS NOT NULL;
CREATE TABLE zalmevex_price_rule_item (rule_id TEXT, group_id INTEGER, product_id INTEGER, remote_group_id INTEGER,
  remote_product_id INTEGER, erp_group_id TEXT, erp_product_id TEXT);
CREATE TABLE zalmevex_modifier_group (id INTEGER PRIMARY KEY, name TEXT, kind TEXT, min_choices INTEGER DEFAULT 0,
  max_choices INTEGER DEFAULT 0, sort_order INTEGER DEFAULT 0);
CREATE TABLE zalmevex_modifier_option (id INTEGER PRIMARY KEY, group_id INTEGER, name TEXT,
  price_delta_minor INTEGER DEFAULT 0, product_id INTEGER, sort_order INTEGER DEFAULT 0);
CREATE TABLE zalmevex_modifier_target (group_id INTEGER, kind TEXT, object_id INTEGER, PRIMARY KEY (group_id, kind, object_id));
CREATE TABLE zalmevex_combo_item (product_id INTEGER, component_product_id INTEGER, quantity INTEGER DEFAULT 1000,
  sort_order INTEGER DEFAULT 0, PRIMARY KEY (product_id, component_product_id));
CREATE TABLE zalmevex_station (id INTEGER PRIMARY KEY, name TEXT, color TEXT, sort_order INTEGER DEFAULT 0, is_default INTEGER DEFAULT 0);
CREATE TABLE zalmevex_station_route (kind TEXT, remote_object_id INTEGER, station_id INTEGER, PRIMARY KEY (kind, remote_object_id));
CREATE TABLE zalmevex_kitchen_ticket (id TEXT PRIMARY KEY, document_id TEXT, round INTEGER, station_id INTEGER,
  station_name TEXT, table_name TEXT, waiter_name TEXT, guests INTEGER, note TEXT, created_at TEXT, done_at TEXT, acknowledged_at TEXT);
CREATE TABLE zalmevex_kitchen_ticket_line (ticket_id TEXT REFERENCES zalmevex_kitchen_ticket(id), line_id TEXT,
  position INTEGER, name TEXT, quantity INTEGER, comment TEXT, crossed INTEGER DEFAULT 0, PRIMARY KEY (ticket_id, line_id));
CREATE TABLE zalmevex_slip_failure (id TEXT PRIMARY KEY, document_id TEXT, round INTEGER, station_id INTEGER,
  station_name TEXT, message TEXT, failed_at TEXT, resolved_at TEXT);
CREATE TABLE zalmevex_sold_out (product_id INTEGER, business_day TEXT, set_by INTEGER, set_at TEXT, PRIMARY KEY (product_id, business_day));
CREATE TABLE zalmevex_phone (id TEXT PRIMARY KEY, name TEXT, token_hash TEXT, paired_by_user_id INTEGER, paired_at TEXT,
  last_seen_at TEXT, revoked_at TEXT, revoked_by_user_id INTEGER, mode TEXT DEFAULT 'Own', kind TEXT DEFAULT 'Phone', stations TEXT);
-- the quick buttons of one terminal, in screen order (IQuickLayoutStore); product_id is md_product.id
CREATE TABLE zalmevex_quick_layout_item (terminal_id TEXT, position INTEGER, product_id INTEGER,
  caption TEXT, color TEXT, PRIMARY KEY (terminal_id, position));
-- a product's allergen mask and QR-menu description (IProductMenuStore)
CREATE TABLE zalmevex_product_menu (product_id INTEGER PRIMARY KEY, allergens INTEGER DEFAULT 0, description TEXT DEFAULT '');
-- the orders guests sent from a table's QR code (IQrOrderStore); queued: a local change still to be passed on
CREATE TABLE zalmevex_qr_order (id INTEGER PRIMARY KEY, token TEXT, table_name TEXT, lines_json TEXT, total_minor INTEGER DEFAULT 0,
  status TEXT, created_at TEXT, status_at TEXT, claimed_by TEXT, reason TEXT, document_id TEXT, queued INTEGER DEFAULT 0);

-- indexes (ix_document_original and ix_document_status_day are named in SqliteDocumentStore comments)
CREATE INDEX ix_document_original ON document(original_document_id);
CREATE INDEX ix_document_status_day ON document(status, business_date);
CREATE INDEX ix_document_table ON document(table_id);
CREATE INDEX ix_document_line_document ON document_line(document_id, line_no);
CREATE INDEX ix_document_payment_document ON document_payment(document_id);
CREATE INDEX ix_document_round_document ON document_round(document_id);
CREATE INDEX ix_md_barcode_barcode ON md_barcode(barcode);
CREATE INDEX ix_md_product_group ON md_product(group_id);
CREATE INDEX ix_outbox_pending ON outbox(sent_at, entity_type, priority, created_at);
CREATE INDEX ix_audit_entity ON audit_log(entity, entity_id);
CREATE INDEX ix_kitchen_ticket_document ON zalmevex_kitchen_ticket(document_id);
-- seeds: MasterDataSync only UPDATEs md_vat_group and VatRules needs a rate per group (A 18%, B 5%, V 10%, G 0%);
-- the database is born with FirstRunSeed's account (Администратор / 0000).
INSERT INTO md_vat_group (group_code, rate) VALUES ('A', 1800), ('B', 500), ('V', 1000), ('G', 0);
INSERT INTO md_user (is_local, username, display_name, pin, is_supervisor, can_discount, is_active, removed)
VALUES (1, 'Администратор', 'Администратор', '0000', 1, 1, 1, 0);
