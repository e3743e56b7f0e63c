-- row_version stamping on every table that has the column; change_xid on the kitchen tables.
DO $$
DECLARE t text;
BEGIN
    FOR t IN SELECT table_name FROM information_schema.columns WHERE table_schema = 'public' AND column_name = 'row_version' LOOP
        EXECUTE format('CREATE TRIGGER set_row_version BEFORE INSERT OR UPDATE ON %I FOR EACH ROW EXECUTE FUNCTION set_row_version()', t);
    END LOOP;
END $$;

CREATE TRIGGER set_change_xid BEFORE INSERT OR UPDATE ON kitchen_tickets FOR EACH ROW EXECUTE FUNCTION set_change_xid();
CREATE TRIGGER set_change_xid BEFORE INSERT OR UPDATE ON kitchen_ticket_items FOR EACH ROW EXECUTE FUNCTION set_change_xid();
