// Misafir sipariş sayfasının betiği (GuestOrderPage.cs'nin öğe kimlikleri, GuestOrderEndpoints.cs'nin uçları).
'use strict';
(function () {
  var t = new URLSearchParams(location.search).get('t') || '';
  var key = 'pellenex-guest:' + t;
  var secret = null, poll = null, menu = null, cart = [], requestId = null;
  var $ = function (id) { return document.getElementById(id); };

  function el(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text != null) e.textContent = text;
    return e;
  }
  function money(n) {
    return n.toLocaleString('tr-TR', { minimumFractionDigits: 2, maximumFractionDigits: 2 }) + ' TL';
  }
  // crypto.randomUUID yalnız güvenli bağlamda (https) var; misafir portu düz http olabilir.
  function uuid() {
    if (crypto.randomUUID) return crypto.randomUUID();
    var b = crypto.getRandomValues(new Uint8Array(16));
    b[6] = (b[6] & 15) | 64; b[8] = (b[8] & 63) | 128;
    var h = Array.prototype.map.call(b, function (x) { return (x + 256).toString(16).slice(1); }).join('');
    return h.slice(0, 8) + '-' + h.slice(8, 12) + '-' + h.slice(12, 16) + '-' + h.slice(16, 20) + '-' + h.slice(20);
  }
  function state(text, kind) {
    var s = $('state');
    s.textContent = text;
    s.className = 'notice' + (kind ? ' ' + kind : '');
  }
  function restart(label) {
    var r = $('restart');
    r.textContent = '';
    if (!label) return;
    var b = el('button', null, label);
    b.type = 'button';
    b.addEventListener('click', start);
    r.appendChild(b);
  }
  // Cevap gövdesi JSON ise okunur; hata cevabı (problem) detail taşır.
  function api(method, url, body) {
    var headers = {};
    if (secret) headers['X-Guest-Session'] = secret;
    if (body) headers['Content-Type'] = 'application/json';
    return fetch(url, { method: method, headers: headers, body: body ? JSON.stringify(body) : undefined })
      .then(function (r) {
        return r.json().catch(function () { return {}; }).then(function (data) {
          return { ok: r.ok, status: r.status, data: data };
        });
      })
      .catch(function () {
        return { ok: false, status: 0, data: { detail: 'Bağlantı kurulamadı. Lütfen tekrar deneyin.' } };
      });
  }
  function problem(res) {
    return res.data.detail || res.data.title || 'Bir sorun oluştu. Lütfen garsonunuzu çağırın.';
  }

  function setOrdering(on) {
    $('ordering').hidden = !on;
    $('service').hidden = !on;
    document.querySelectorAll('#menu button').forEach(function (b) { b.disabled = !on; });
    $('send').disabled = !on || cart.length === 0;
  }
  function expired(message) {
    secret = null;
    sessionStorage.removeItem(key);
    if (poll) clearInterval(poll);
    poll = null;
    setOrdering(false);
    state(message || 'Oturumunuzun süresi doldu. Sipariş istemek için yeniden başlatın.', 'error');
    restart('Yeniden başlat');
  }

  function start() {
    restart(null);
    state('Yükleniyor…');
    secret = sessionStorage.getItem(key);
    if (secret) {
      refresh().then(function (ok) { if (!ok) open(); });
    } else {
      open();
    }
  }
  function open() {
    secret = null;
    api('POST', '/guest/v1/order/session', { t: t }).then(function (res) {
      if (res.ok && res.data.status === 'Opened') {
        secret = res.data.sessionSecret;
        sessionStorage.setItem(key, secret);
        refresh().then(function (ok) { if (!ok) { state(problem({ data: {} }), 'error'); restart('Tekrar dene'); } });
      } else if (res.ok) {
        setOrdering(false);
        state(res.data.message, 'error');
        if (res.data.status === 'TableNotOpen') restart('Tekrar dene');
      } else {
        setOrdering(false);
        state(problem(res), 'error');
        if (res.status !== 404) restart('Tekrar dene');
      }
    });
  }
  // Durumu okur; oturum geçerliyse true döner.
  function refresh() {
    return api('GET', '/guest/v1/order/status').then(function (res) {
      if (res.status === 401) {
        if (poll) expired(problem(res));
        return false;
      }
      if (!res.ok) return !!poll;
      if (!poll) {
        poll = setInterval(refresh, 10000);
        state('Menüden seçip garsona gönderebilirsiniz.', 'ok');
        setOrdering(true);
      }
      $('table').textContent = res.data.tableLabel || '';
      showRequests(res.data.requests || []);
      showTableOrder(res.data.tableOrder || []);
      return true;
    });
  }

  function showRequests(list) {
    var ul = $('requests');
    ul.textContent = '';
    $('requests-empty').hidden = list.length > 0;
    list.forEach(function (r) {
      var li = el('li', 'request status-' + String(r.status).toLowerCase());
      // Sunucu UTC saati bölge işaretsiz yazabilir; işaretsizse UTC sayılır.
      var at = /Z$|[+-]\d\d:\d\d$/.test(r.createdAtUtc) ? r.createdAtUtc : r.createdAtUtc + 'Z';
      var time = new Date(at).toLocaleTimeString('tr-TR', { hour: '2-digit', minute: '2-digit' });
      li.appendChild(el('strong', null, r.statusText + ' · ' + time));
      (r.lines || []).forEach(function (l) {
        var opts = l.optionNames && l.optionNames.length ? ' (' + l.optionNames.join(', ') + ')' : '';
        li.appendChild(el('span', 'desc', l.quantity + ' × ' + l.productName + opts));
      });
      if (r.rejectReason) li.appendChild(el('span', 'note', 'Neden: ' + r.rejectReason));
      ul.appendChild(li);
    });
  }
  function showTableOrder(list) {
    var ul = $('table-order');
    ul.textContent = '';
    $('table-order-empty').hidden = list.length > 0;
    list.forEach(function (l) {
      var li = el('li', 'cart-line'), row = el('div', 'row');
      row.appendChild(el('span', null, l.name));
      row.appendChild(el('span', 'price', '× ' + l.quantity.toLocaleString('tr-TR')));
      li.appendChild(row);
      ul.appendChild(li);
    });
  }

  function loadMenu() {
    api('GET', '/guest/v1/menu?t=' + encodeURIComponent(t)).then(function (res) {
      var box = $('menu');
      if (!res.ok) {
        box.appendChild(el('p', 'notice error', problem(res)));
        return;
      }
      menu = res.data;
      if (menu.businessName) $('title').textContent = menu.businessName;
      (menu.categories || []).forEach(function (c) {
        var sec = el('section'), ul = el('ul');
        sec.appendChild(el('h2', null, c.name));
        c.items.forEach(function (item) { ul.appendChild(itemView(item)); });
        sec.appendChild(ul);
        box.appendChild(sec);
      });
      setOrdering(!!poll);
    });
  }
  function itemView(item) {
    var li = el('li', item.isAvailable ? 'item' : 'item unavailable'), row = el('div', 'row');
    row.appendChild(el('h3', null, item.name));
    row.appendChild(el('span', 'price', money(item.price)));
    li.appendChild(row);
    if (!item.isAvailable) li.appendChild(el('span', 'na', item.availabilityNote || 'Şu an yok'));
    if (item.description) li.appendChild(el('p', 'desc', item.description));
    if (!item.isAvailable) return li;
    var groups = (item.optionGroups || []).filter(function (g) { return g.options.length > 0; });
    var inputs = groups.map(function (g) {
      var fs = el('fieldset'), single = g.minSelect === 1 && g.maxSelect === 1;
      var hint = g.minSelect > 0 ? ' (en az ' + g.minSelect + ', en fazla ' + g.maxSelect + ')' : ' (en fazla ' + g.maxSelect + ')';
      fs.appendChild(el('legend', null, g.name + hint));
      var list = g.options.map(function (o) {
        var label = el('label', 'choice'), input = el('input');
        input.type = single ? 'radio' : 'checkbox';
        input.name = item.id + ':' + g.id;
        label.appendChild(input);
        label.appendChild(el('span', null, o.name + (o.priceDelta ? ' ' + (o.priceDelta > 0 ? '+' : '-') + money(Math.abs(o.priceDelta)) : '')));
        fs.appendChild(label);
        return { option: o, input: input };
      });
      li.appendChild(fs);
      return { group: g, list: list };
    });
    var err = el('p', 'field-error');
    err.hidden = true;
    var add = el('button', null, 'Sepete ekle');
    add.type = 'button';
    add.addEventListener('click', function () {
      var chosen = [], wrong = null;
      inputs.forEach(function (x) {
        var picked = x.list.filter(function (c) { return c.input.checked; });
        if (picked.length < x.group.minSelect) wrong = x.group.name + ': en az ' + x.group.minSelect + ' seçim yapın.';
        else if (picked.length > x.group.maxSelect) wrong = x.group.name + ': en fazla ' + x.group.maxSelect + ' seçim yapılabilir.';
        picked.forEach(function (c) { chosen.push(c.option); });
      });
      err.textContent = wrong || '';
      err.hidden = !wrong;
      if (wrong) return;
      addToCart(item, chosen);
      inputs.forEach(function (x) { x.list.forEach(function (c) { c.input.checked = false; }); });
    });
    li.appendChild(add);
    li.appendChild(err);
    return li;
  }

  function addToCart(item, options) {
    var ids = options.map(function (o) { return o.id; }).sort().join(',');
    var line = cart.find(function (l) { return l.item.id === item.id && l.ids === ids; });
    if (line) line.quantity++;
    else cart.push({ item: item, options: options, ids: ids, quantity: 1 });
    showCart();
  }
  function showCart() {
    requestId = null; // sepet değişti: sonraki gönderim yeni istek
    var ul = $('cart'), total = 0;
    ul.textContent = '';
    $('cart-empty').hidden = cart.length > 0;
    cart.forEach(function (l, i) {
      var unit = l.item.price + l.options.reduce(function (s, o) { return s + o.priceDelta; }, 0);
      total += unit * l.quantity;
      var li = el('li', 'cart-line'), row = el('div', 'row');
      row.appendChild(el('span', null, l.quantity + ' × ' + l.item.name));
      row.appendChild(el('span', 'price', money(unit * l.quantity)));
      li.appendChild(row);
      if (l.options.length) li.appendChild(el('span', 'note', l.options.map(function (o) { return o.name; }).join(', ')));
      [['−', 'Azalt', -1], ['+', 'Artır', 1]].forEach(function (b) {
        var btn = el('button', null, b[0]);
        btn.type = 'button';
        btn.setAttribute('aria-label', b[1] + ': ' + l.item.name);
        btn.addEventListener('click', function () {
          l.quantity += b[2];
          if (l.quantity < 1) cart.splice(i, 1);
          showCart();
        });
        li.appendChild(btn);
      });
      ul.appendChild(li);
    });
    $('estimate').textContent = cart.length ? 'Tahmini tutar: ' + money(total) : '';
    $('send').disabled = !secret || cart.length === 0;
  }

  var sendError = el('p', 'field-error');
  function send() {
    var btn = $('send');
    btn.disabled = true;
    sendError.textContent = '';
    requestId = requestId || uuid(); // aynı sepet yeniden gönderilirse aynı kimlik
    var lines = cart.map(function (l) {
      return { productId: l.item.id, optionIds: l.options.map(function (o) { return o.id; }), quantity: l.quantity };
    });
    api('POST', '/guest/v1/order/requests', { requestId: requestId, lines: lines }).then(function (res) {
      if (res.ok) {
        cart = [];
        showCart();
        state('İsteğiniz garsona iletildi. Onay bekleniyor.', 'ok');
        refresh();
      } else if (res.status === 401) {
        expired(problem(res));
      } else {
        btn.disabled = false;
        sendError.textContent = problem(res);
      }
    });
  }
  function call(kind) {
    var msg = $('service-msg');
    api('POST', '/guest/v1/order/calls', { kind: kind }).then(function (res) {
      if (res.status === 401) expired(problem(res));
      else msg.textContent = res.ok ? res.data.message : problem(res);
    });
  }

  var logo = $('logo');
  if (logo) {
    logo.addEventListener('load', function () { logo.hidden = false; });
    logo.src = '/guest/assets/logo?t=' + encodeURIComponent(t) + '&v=' + encodeURIComponent(logo.dataset.v);
  }
  $('send').after(sendError);
  $('send').addEventListener('click', send);
  $('call-waiter').addEventListener('click', function () { call('Call'); });
  $('call-bill').addEventListener('click', function () { call('Bill'); });
  start();
  loadMenu();
})();
