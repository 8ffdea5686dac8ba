-- The energy monitor's database as the site reads it; the monitor's logger writes it.
-- Dates are local time text yyyy-MM-dd HH:mm:ss; kWh columns of monitordata_minute are running totals,
-- those of monitordata_hourly the energy used in that hour.
CREATE TABLE IF NOT EXISTS applications (applicationid TEXT PRIMARY KEY, totalpanelchannel TEXT, kwhcost1 REAL, monthlyconsumptiontarget INTEGER);
CREATE TABLE IF NOT EXISTS applicationinfo (applicationid TEXT, deviceaddress INTEGER, isprimarydevice TEXT,
  ch1alias TEXT, ch1image TEXT, ch1desc TEXT,
  ch2alias TEXT, ch2image TEXT, ch2desc TEXT,
  aux1alias TEXT, aux1image TEXT, aux1desc TEXT,
  aux2alias TEXT, aux2image TEXT, aux2desc TEXT,
  aux3alias TEXT, aux3image TEXT, aux3desc TEXT,
  aux4alias TEXT, aux4image TEXT, aux4desc TEXT,
  aux5alias TEXT, aux5image TEXT, aux5desc TEXT);
CREATE TABLE IF NOT EXISTS monitordata_minute (id INTEGER PRIMARY KEY AUTOINCREMENT, deviceaddress INTEGER, date TEXT, volt REAL, ch1amps REAL, ch2amps REAL,
  ch1watt REAL, ch2watt REAL, aux1watt REAL, aux2watt REAL, aux3watt REAL, aux4watt REAL, aux5watt REAL,
  ch1kwh REAL, ch2kwh REAL, aux1kwh REAL, aux2kwh REAL, aux3kwh REAL, aux4kwh REAL, aux5kwh REAL);
CREATE TABLE IF NOT EXISTS monitordata_hourly (deviceaddress INTEGER, date TEXT,
  ch1kwh REAL, ch2kwh REAL, aux1kwh REAL, aux2kwh REAL, aux3kwh REAL, aux4kwh REAL, aux5kwh REAL);
CREATE INDEX IF NOT EXISTS monitordata_minute_device_date ON monitordata_minute (deviceaddress, date);
CREATE INDEX IF NOT EXISTS monitordata_hourly_device_date ON monitordata_hourly (deviceaddress, date);
