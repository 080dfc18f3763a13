"""The handler's three jobs end to end: start.sh's stack on a fresh database, called as the gateway and the browser call it."""
import http.client, os, signal, sqlite3, subprocess, tempfile, time, urllib.parse, uuid
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
ERROR_TEXT = "An error has occured please contact your system administrator."
STATUS_LABEL = '<Label name="QuickWebPaymentStatus" />'
FIELDS = {"paymentAmount": "100.50", "surchargeAmount": "1.25", "receiptNumber": "R123", "cardScheme": "VISA", "settlementDate": "20261214",
          "createdDateTime": "2026-12-13 10:30:00", "responseCode": "00", "responseDescription": "Approved", "summaryCode": "0"}


def call(query=None, form=None):
    connection = http.client.HTTPConnection("127.0.0.1", 8080, timeout=60)
    connection.request("POST" if form else "GET", "/QuickWebPayment.ashx" + ("?" + urllib.parse.urlencode(query) if query else ""),
                       form and urllib.parse.urlencode(form), {"Content-Type": "application/x-www-form-urlencoded"} if form else {})
    response = connection.getresponse()
    return response.status, response.getheader("Location"), response.read().decode()


@pytest.fixture(scope="module")
def db():
    path = os.path.join(tempfile.mkdtemp(), "quickweb.db")
    stack = subprocess.Popen(["bash", os.path.join(ROOT, "start.sh"), path], start_new_session=True)
    try:
        for _ in range(120):
            try:
                if call()[0] == 200:
                    break
            except OSError:
                pass
            time.sleep(1)
        db = sqlite3.connect(path, isolation_level=None)
        db.row_factory = sqlite3.Row
        yield db
    finally:
        os.killpg(stack.pid, signal.SIGTERM)
        stack.wait()


def payment(db, whitelist="127.0.0.1", portal=0, labels=STATUS_LABEL):
    """Puts a payment row and the platform rows it points at into the database."""
    ids = {name: str(uuid.uuid4()) for name in ("payment", "user", "unit", "file", "group", "log")}
    db.execute("INSERT INTO BusinessUnit VALUES (?, ?, 'http://portal.test/')", (ids["unit"], str(uuid.uuid4())))
    db.execute("INSERT INTO Users VALUES (?, ?)", (ids["user"], ids["unit"]))
    db.execute("INSERT INTO ConnectorSettingsElementType VALUES ('60eb14d6-e32a-4ad4-ad41-01d179899606', '54545109-205f-440f-beae-6938841063dd', ?, ?)",
               (ids["unit"], whitelist))
    db.execute("INSERT INTO AnswerFile VALUES (?, 7, ?)", (ids["file"], ids["group"]))
    db.execute("INSERT INTO ProjectLog (LogGuid, ProjectGroupGuid, UserGuid, AnswerFile) VALUES (?, ?, ?, ?)",
               (ids["log"], ids["group"], ids["user"], '<AnswerFile><AnswerLabels><Label name="RequestPaymentId" />%s</AnswerLabels></AnswerFile>' % labels))
    db.execute("INSERT INTO QuickWebPayment (RequestPaymentId, UserGuid, AnswerFileGuid, LogGuid, Portal) VALUES (?, ?, ?, ?, ?)",
               (ids["payment"], ids["user"], ids["file"], ids["log"], portal))
    return ids


def row(db, ids):
    return db.execute("SELECT * FROM QuickWebPayment WHERE RequestPaymentId = ?", (ids["payment"],)).fetchone()


def answer_file_kept(db, ids):
    return db.execute("SELECT COUNT(*) FROM AnswerFile WHERE AnswerFileGuid = ?", (ids["file"],)).fetchone()[0] == 1


def test_notification_stores_the_result_and_deletes_the_answer_file(db):
    ids = payment(db)
    form = dict(FIELDS, sourceCode="1", customRequestPaymentId=ids["payment"])
    assert call(form=form)[::2] == (200, "Success")
    stored = row(db, ids)
    assert (stored["PaymentAmount"], stored["SurchargeAmount"], stored["ReceiptNumber"], stored["CardScheme"], stored["SummaryDescription"]) == \
        (100.5, 1.25, "R123", "VISA", "Approved")
    assert (stored["SettlementDate"], stored["CreatedDate"]) == ("2026-12-13 13:00:00", "2026-12-12 23:30:00")
    assert urllib.parse.parse_qs(stored["Notification"]) == {key: [value] for key, value in form.items()}
    assert not answer_file_kept(db, ids)


def test_cancel_stores_the_date_and_redirects_to_the_wizard(db):
    ids = payment(db, portal=1)
    status, location, _ = call({"cancel": ids["payment"]})
    assert (status, location) == (302, "http://portal.test/wizard/%s/?AnswerFileId=7&cancel=true&Portal=1" % ids["group"])
    assert row(db, ids)["CancelledDate"] is not None


def test_passback_marks_a_new_log_stores_the_result_and_redirects(db):
    ids = payment(db)
    status, location, _ = call(dict(FIELDS, createdDateTime="", customRequestPaymentId=ids["payment"]))
    assert status == 302
    log = db.execute("SELECT * FROM ProjectLog WHERE LogGuid <> ? AND ProjectGroupGuid = ?", (ids["log"], ids["group"])).fetchone()
    assert location == "http://portal.test/wizard/%s/?LogGuid=%s&customRequestPaymentId=%s" % (ids["group"], log["LogGuid"], ids["payment"])
    assert '<Label name="RequestPaymentId">%s</Label>' % ids["payment"] in log["AnswerFile"]
    assert '<Label name="QuickWebPaymentStatus">PostPayment</Label>' in log["AnswerFile"]
    stored = row(db, ids)
    assert (stored["PaymentAmount"], stored["ReceiptNumber"], stored["SummaryDescription"], stored["SettlementDate"], stored["CreatedDate"]) == \
        (100.5, "R123", "Approved", "2026-12-13 13:00:00", None)
    assert "receiptNumber=R123" in stored["Passback"]
    assert not answer_file_kept(db, ids)


def test_notification_from_an_address_outside_the_whitelist_stores_only_the_error(db):
    ids = payment(db, whitelist="127.0.0.10,127.0.0.2")
    assert call(form=dict(FIELDS, sourceCode="1", customRequestPaymentId=ids["payment"]))[::2] == (500, ERROR_TEXT)
    stored = row(db, ids)
    assert stored["ProcessingError"] == "The IP address '127.0.0.1' is not in white list '127.0.0.10,127.0.0.2'"
    assert stored["NotificationDate"] is None and stored["PaymentAmount"] is None
    assert answer_file_kept(db, ids)


def test_request_without_the_expected_fields_answers_the_error_text_and_touches_no_row(db):
    payment(db)
    before = [tuple(stored) for stored in db.execute("SELECT * FROM QuickWebPayment")]
    assert call({"receiptNumber": "R123"})[::2] == (200, ERROR_TEXT)
    assert [tuple(stored) for stored in db.execute("SELECT * FROM QuickWebPayment")] == before


def test_declined_notification_without_dates_keeps_the_answer_file(db):
    ids = payment(db)
    assert call(form=dict(FIELDS, settlementDate="", createdDateTime="", summaryCode="1", sourceCode="1", customRequestPaymentId=ids["payment"]))[::2] == (200, "Success")
    assert tuple(row(db, ids)[key] for key in ("SummaryDescription", "SettlementDate", "CreatedDate")) == ("Declined", None, None)
    assert answer_file_kept(db, ids)


def test_passback_whose_log_lacks_the_status_label_stores_the_error(db):
    ids = payment(db, labels="")
    assert call(dict(FIELDS, customRequestPaymentId=ids["payment"]))[::2] == (200, ERROR_TEXT)
    assert "Unable to find 'PostPayment' label question" in row(db, ids)["ProcessingError"]
    assert row(db, ids)["PassbackDate"] is None
