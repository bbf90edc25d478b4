-- The service's settings rows: its modules, and the ordering platform stand-in on this machine
-- (stubs/OrderPlatform, port and keys as stubs/start.sh starts it).
INSERT INTO ModuleName (mCaption) VALUES ('WHAPP')
INSERT INTO ModuleName (mCaption) VALUES ('WTAPO')
INSERT INTO ModuleName (mCaption) VALUES ('INVTK')
INSERT INTO TPSettings (TPName, Token, AuthToken, StoreID, PickupLocation, MapBy) VALUES ('WHATSAPP', 'http://127.0.0.1:18080', 'invoice-key', '', '', 'N')
INSERT INTO TPSettings (TPName, Token, AuthToken, StoreID, PickupLocation, MapBy) VALUES ('FILLRACKSWHATSAPP', 'http://127.0.0.1:18080', 'platform-key', '', '', 'N')
INSERT INTO control (RegCode, Ptype, SaleScmByPer, ScmDec, maxordno) VALUES ('1001', 'WS', 'N', 'N', 0)
INSERT INTO Infodesk (ScmFromItMst) VALUES ('N')
